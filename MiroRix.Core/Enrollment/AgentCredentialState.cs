/*
 * Immutable record pairing a device identifier with a credential identifier and secret.
 */
namespace MiroRix.Core.Enrollment;

public sealed record AgentCredentialState(string DeviceId, string CredentialId, string CredentialSecret);
