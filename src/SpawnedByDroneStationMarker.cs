using UnityEngine;

namespace RoR2BaseDefense
{
    // Marker component identifying an entity spawned by a drone station
    public class SpawnedByDroneStationMarker : MonoBehaviour
    {
    }
}
