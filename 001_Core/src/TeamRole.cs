/*
 * Names four team roles with explicit numbers 0 through 3, Owner first.
 */
namespace com.dalderix.Core;

public enum TeamRole
{
    Owner = 0,
    Manager = 1,
    Assistant = 2,
    Viewer = 3,
}
