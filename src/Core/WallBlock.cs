/*
 * Declares a position-and-yaw record for one wall piece, copied by value.
 */
using UnityEngine;

namespace Renegades.Core
{
    public struct WallBlock { public float X, Y, Z, Yaw; }
}
