// Stand-in for Photon's ExitGames.Client.Photon types: the property Hashtable, received events and send options.
using System.Collections;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    // A missing key reads as null; foreach yields DictionaryEntry, as in Photon.
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }

        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }

        public new DictionaryEntryEnumerator GetEnumerator() => new DictionaryEntryEnumerator(base.GetEnumerator());
    }

    public struct DictionaryEntryEnumerator : IEnumerator<DictionaryEntry>
    {
        Dictionary<object, object>.Enumerator _e;
        public DictionaryEntryEnumerator(Dictionary<object, object>.Enumerator e) { _e = e; }
        public DictionaryEntry Current => new DictionaryEntry(_e.Current.Key, _e.Current.Value);
        object IEnumerator.Current => Current;
        public bool MoveNext() => _e.MoveNext();
        public void Reset() => ((IEnumerator)_e).Reset();
        public void Dispose() => _e.Dispose();
    }

    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public byte SenderKey = 254;
        public byte CustomDataKey = 245;

        public int Sender => Parameters.TryGetValue(SenderKey, out var s) && s is int i ? i : -1;
        public object CustomData => Parameters.TryGetValue(CustomDataKey, out var d) ? d : null;
    }

    /// <summary>
    /// Unlike Photon's SendOptions, where Reliability is a property over a DeliveryMode field and a
    /// Channel field also exists, this stub keeps only plain Reliability and Encrypt fields.
    /// </summary>
    public struct SendOptions
    {
        public bool Reliability;
        public bool Encrypt;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }
}
