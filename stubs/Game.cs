// Plain stand-in for the game's own assemblies: the round, its players and the items they hold.
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    void Awake() => Instance = this;
}

public class Item { public Vector3 positionOffset; }

public class GrabbableObject : MonoBehaviour
{
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Item itemProperties;
    public void LateUpdate()
    {
        // Unlike the game, this stub applies no item rotation offset, only the position offset.
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation;
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerSteamId;
        public string playerUsername;
        public bool disconnectedMidGame;
        public SkinnedMeshRenderer thisPlayerModel;
    }
}
