/*
 * Immutable value and label pair for selectable entries: a null value becomes empty, a missing
 * label falls back to the value, and ToString returns the label for display.
 */
namespace Lanrilor.Bcf.Core
{
    /// <summary>Élément sélectionnable avec une valeur stable et un libellé lisible.</summary>
    public sealed class LanrilorFilterOption
    {
        public LanrilorFilterOption(string value, string label = null, bool isUnavailable = false)
        {
            Value = value ?? string.Empty;
            Label = label ?? Value;
            IsUnavailable = isUnavailable;
        }

        public string Value { get; }

        public string Label { get; }

        public bool IsUnavailable { get; }

        public override string ToString() => Label;
    }
}
