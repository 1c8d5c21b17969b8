/*
 * Declares an empty component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace PairedDrawbridges {
  public sealed class FreeEndSnapMarker : MonoBehaviour {}
}
