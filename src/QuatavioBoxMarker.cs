using UnityEngine;

namespace AlreZa
{
    // Marks an upgrade box that the plug-in has reskinned.
    public sealed class QuatavioBoxMarker : MonoBehaviour
    {
        public bool Applied { get; set; }
    }
}
