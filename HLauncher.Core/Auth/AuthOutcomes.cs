namespace HLauncher.Core.Auth;

/// <summary>Why the last call of CentralAuth failed.</summary>
public enum AuthProblem { None, InvalidCredentials, Locked, Limited, Unreachable, Refused }

public enum RegisterOutcome { Ok, CreatedThenLoginFailed, EmailTaken, UsernameTaken, Limited, NeedsAppAttestation, Unreachable, Invalid }
