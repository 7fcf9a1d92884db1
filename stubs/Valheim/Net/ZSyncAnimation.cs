// Stand-in for the game's synced animator; no animation runs here.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour { }
