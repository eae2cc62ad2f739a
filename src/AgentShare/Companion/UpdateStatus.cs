namespace AgentShare.Companion;

/// <summary>What an update check found; see <see cref="UpdateChecker.CheckAsync"/>.</summary>
public enum UpdateStatus { NoUpdates, Available, Required, NoChannel, Failed }
