/*
 * Stores string pairs under case-insensitive keys and reports each effective change through
 * PropertyChanged and ValueChanged, so views can bind to single entries by key. The backing
 * dictionary is created lazily on the first non-empty write; reads, ContainsKey and Snapshot cope
 * with it still being null. Empty or null values are never stored, because assigning one removes
 * the key. ReplaceAll swaps the whole content and raises only the general indexer notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels;

/// <summary>
/// Case-insensitives Dictionary mit Change-Notification, wird in ViewModels daten-gebunden.
/// </summary>
public class ObservableCustomValuesDictionary : INotifyPropertyChanged
{
    private Dictionary<string, string>? _values;

    /// <summary>
    /// Only the write paths go through Werte; the getters test _values directly, so a read never
    /// allocates the dictionary.
    /// </summary>
    private Dictionary<string, string> Werte =>
        _values ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            if (_values is null || !_values.TryGetValue(key, out var value))
            {
                return null;
            }
            return value;
        }
        set
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            var current = _values != null && _values.TryGetValue(key, out var existing) ? existing : null;
            // Values are compared ordinally, so a case-only change such as "abc" to "ABC" still
            // notifies, while keys ignore case, so "name" and "Name" address one entry. Assigning
            // null to a missing key compares null with null and returns without events.
            if (string.Equals(current, value, StringComparison.Ordinal))
            {
                return;
            }
            if (string.IsNullOrEmpty(value))
            {
                _values?.Remove(key);
            }
            else
            {
                Werte[key] = value;
            }
            // Raises the general indexer name and the key-specific name, so bindings to the whole
            // indexer and bindings to this one entry both refresh.
            OnPropertyChanged("Item[]");
            OnPropertyChanged($"Item[{key}]");
            ValueChanged?.Invoke(this, key);
        }
    }

    /// <summary>Kopie des Inhalts fürs Abspeichern.</summary>
    public IReadOnlyDictionary<string, string> Snapshot()
        => _values != null
            ? new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ersetzt den ganzen Inhalt.</summary>
    public void ReplaceAll(IDictionary<string, string>? values)
    {
        // Individual keys raise no ValueChanged here, and pairs with empty keys or values are
        // skipped.
        _values?.Clear();
        if (values != null)
        {
            foreach (var pair in values)
            {
                if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                {
                    Werte[pair.Key] = pair.Value;
                }
            }
        }
        OnPropertyChanged("Item[]");
    }

    public bool ContainsKey(string key) => !string.IsNullOrEmpty(key) && _values != null && _values.ContainsKey(key);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Wird bei einer tatsächlichen Wertänderung mit dem Key-Namen ausgelöst.</summary>
    public event EventHandler<string>? ValueChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
