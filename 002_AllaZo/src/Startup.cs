namespace AllaZo;

/// <summary>
/// Unknown is kept apart from Absent, for the case where the approval state cannot be read.
/// </summary>
public enum StartupApproval { Absent, Enabled, Disabled, Unknown }

public enum StartupAction { None, RepairRegistration, DisableRegistration, WindowsSettings }
/// <summary>
/// LegacyRunning is a separate case from Busy.
/// </summary>
public enum InstallHandoff { Ready, Busy, LegacyRunning }

public enum InstallLaunchStage { Validation, Lock, Handoff, Installation, Launch }
