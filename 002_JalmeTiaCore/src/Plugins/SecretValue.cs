namespace JalmeTia.Core.Plugins;

/// <summary>A plugin's stored secret - whether it has one, and what it is if it's been set.</summary>
public sealed record SecretValue(SecretState State, string? Value)
{
	/// <summary>Only the state, so the secret itself is never written out.</summary>
	public override string ToString() => State.ToString();
}
