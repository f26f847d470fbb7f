namespace com.dalderix.Core;

/// Whether a gallery's own domain is serving it — or on its way.
///
/// <see cref="Live"/>: the domain's records point at us and the certificate
/// covers the name.
///
/// <see cref="Waiting"/>: at least one name hasn't resolved to us yet
/// (records take minutes and sometimes hours), or the certificate hasn't
/// been issued.
///
/// <see cref="Off"/>: the operator pulled the switch.
///
/// Network API — do not reorder.
public enum DomainStatus
{
    Waiting,
    Live,
    Off,
}
