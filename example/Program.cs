// The host: the loader starts the plugin, the game has a player per STEAMID64:NAME, each holding an item, and the engine runs frames.
using GameNetcodeStuff;
using MobiSuitMod;
using ModelReplacement.Monobehaviors;
using UnityEngine;

// Drives the plugin outside the game: each argument becomes a player wearing one shared suit
// material and holding an item. About two seconds of frames then run, and each player's Mobi right
// hand and item position are printed. The same run is repeated after every player is marked
// disconnected.
var plugin = new GameObject().AddComponent<MobiSuitPlugin>();
var suit = new Material(Shader.Find("HDRP/Lit"));
var items = args.Select(arg =>
{
    var player = new GameObject().AddComponent<PlayerControllerB>();
    (player.playerSteamId, player.playerUsername) = (ulong.Parse(arg.Split(':')[0]), arg.Split(':')[1]);
    (player.thisPlayerModel = player.gameObject.AddComponent<SkinnedMeshRenderer>()).sharedMaterial = suit;
    player.gameObject.AddComponent<ViewStateManager>();
    player.gameObject.AddComponent<MoreCompanyCosmeticManager>();
    var item = new GameObject().AddComponent<GrabbableObject>();
    (item.playerHeldBy, item.parentObject, item.itemProperties) = (player, new GameObject().transform, new Item { positionOffset = Vector3.up * .05f });
    (item.parentObject.parent, item.parentObject.localPosition) = (player.transform, new Vector3(.3f, 1.2f, .3f));
    return item;
}).ToArray();
new GameObject().AddComponent<StartOfRound>().allPlayerScripts = items.Select(item => item.playerHeldBy).ToArray();

void Frames()
{
    for (var end = Time.unscaledTime + 2; Time.unscaledTime < end; Thread.Sleep(16))
    {
        // SendMessage here ignores enabled, so this check keeps Unity's rule that a disabled
        // behaviour gets no Update.
        if (plugin.enabled) plugin.SendMessage("Update");
        foreach (var item in items) item.SendMessage("LateUpdate");
    }
    foreach (var item in items)
    {
        var mobi = item.playerHeldBy.GetComponent<MobiBodyReplacement>();
        Console.WriteLine(item.playerHeldBy.playerUsername + ": " + (mobi == null ? "no Mobi" : "Mobi, right hand at " +
            mobi.replacementModel.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand).position) + ", item at " + item.transform.position);
    }
}

Frames();
foreach (var item in items) item.playerHeldBy.disconnectedMidGame = true;
Frames();
