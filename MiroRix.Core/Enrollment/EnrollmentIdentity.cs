/*
 * Immutable host description record whose recovery device id defaults to null.
 */
namespace MiroRix.Core.Enrollment;

public sealed record EnrollmentIdentity(
    string Name,
    string Hostname,
    string OsFamily,
    string OsVersion,
    string Architecture,
    string AgentVersion,
    string? RecoveryDeviceId = null);
