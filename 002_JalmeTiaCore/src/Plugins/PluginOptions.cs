/*
 * Holds a plugin's stored setting values by key and reads them through descriptors, falling back
 * to defaults; secret settings stay as sealed text and are only read through GetSecret with a
 * protector, while With and Without return new instances.
 */
using System.Collections.Immutable;
using System.Globalization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Plugins;

public sealed record PluginOptions(ImmutableDictionary<string, string> Values)
{
    public static readonly PluginOptions Empty = new(ImmutableDictionary<string, string>.Empty);

    public string Get(PluginOptionDescriptor option)
    {
        ArgumentNullException.ThrowIfNull(option);

        if (option.IsSecret)
        {
            throw new InvalidOperationException(
                $"{option.Label} is a secret: read it with {nameof(GetSecret)}.");
        }

        // A missing key gives the descriptor's default, but a stored value, even an empty one, is
        // returned as it is.
        return Values.TryGetValue(option.Key, out var value) ? value : option.DefaultValue;
    }

    public string GetSealed(PluginOptionDescriptor option)
    {
        ArgumentNullException.ThrowIfNull(option);

        return option.IsSecret && Values.TryGetValue(option.Key, out var value) ? value : string.Empty;
    }

    public SecretValue GetSecret(PluginOptionDescriptor option, ISecretProtector secrets)
    {
        ArgumentNullException.ThrowIfNull(option);
        ArgumentNullException.ThrowIfNull(secrets);

        if (!option.IsSecret)
        {
            throw new InvalidOperationException($"{option.Label} is not a secret.");
        }

        var sealedText = GetSealed(option);
        // A missing key and a stored empty string both count as NotSet.
        if (sealedText.Length == 0)
        {
            return new SecretValue(SecretState.NotSet, null);
        }

        var plain = secrets.Unprotect(sealedText);
        return plain is null ? new SecretValue(SecretState.Unreadable, null) : new SecretValue(SecretState.Set, plain);
    }

    /// <summary>
    /// An unparsable stored value falls back to the default, which must parse itself or bool.Parse
    /// throws; secret options throw in Get.
    /// </summary>
    public bool GetBool(PluginOptionDescriptor option) =>
        bool.TryParse(Get(option), out var value) ? value : bool.Parse(option.DefaultValue);

    /// <summary>
    /// NumberStyles.Number with the invariant culture reads "1,250.50" as 1250.50.
    /// </summary>
    public decimal GetNumber(PluginOptionDescriptor option) =>
        decimal.TryParse(Get(option), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value
            : decimal.Parse(option.DefaultValue, CultureInfo.InvariantCulture);

    public PluginOptions With(string key, string value) => new(Values.SetItem(key, value));

    public PluginOptions Without(IEnumerable<string> keys) => new(Values.RemoveRange(keys));
}
