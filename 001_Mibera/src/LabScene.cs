using UnityEngine;

namespace Mibera
{
    // Placeholder: scene 1's start class, written for real in its own change.
    public sealed class LabScene : MonoBehaviour
    {
    }
}
