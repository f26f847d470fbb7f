namespace com.dalderix.Core;

/// <summary>A facet value (keyword or person) with how many photos carry it.</summary>
public sealed record FacetValue(string Value, int Count);
