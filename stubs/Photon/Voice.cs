// Stand-in for Photon Voice's Recorder: the microphone stream of this client, on while both flags are set.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public bool TransmitEnabled { get; set; }
        public bool RecordingEnabled { get; set; }
    }
}
