/*
 * Pairing poll statuses; Pending is 0, the enum's default value.
 */
namespace ZenbeZo.Contracts.Agent;

public enum PairStatus
{
    Pending,
    Approved,
    Denied,
    Expired
}
