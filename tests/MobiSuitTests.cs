/*
 * Exercises the Mobi suit plugin against the stubs. Start writes a config naming one SteamID64 and
 * builds a round of players sharing one suit material. It then creates the plugin and sends it a
 * given number of Update passes, each followed by a 260 ms sleep. Each test checks one stage: the
 * ID check, the hidden template, its copy on the matching player, removal on disconnect and
 * held-item placement.
 */
using GameNetcodeStuff;
using MobiSuitMod;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using UnityEngine;
using Xunit;
using static ModelReplacement.AvatarBodyUpdater;

public class MobiSuitTests
{
    static (MobiSuitPlugin, PlayerControllerB[]) Start(string configuredId, int players, int scans)
    {
        Directory.CreateDirectory("BepInEx/config");
        // This file is written before the plugin is created, because BaseUnityPlugin's constructor
        // reads it once into its ConfigFile.
        File.WriteAllText("BepInEx/config/ExampleModder.MobiSuit.cfg", $"[Assignment]\nSteamID64 = {configuredId}\n[Appearance]\nScale = 1.5\nRemoveHelmet = true");
        var suit = new Material(Shader.Find("Lit"));
        // The mask map and alpha-test keyword let the template test check that neither is carried
        // into the template material.
        suit.SetTexture("_MaskMap", new Texture());
        suit.EnableKeyword("_ALPHATEST_ON");
        var round = new GameObject().AddComponent<StartOfRound>();
        round.allPlayerScripts = Enumerable.Range(1, players).Select(id =>
        {
            var player = new GameObject().AddComponent<PlayerControllerB>();
            // Ids count from 1, so player 1 is 76561198000000001, the ID the other tests
            // configure, and player 2 never matches.
            player.playerSteamId = 76561198000000000 + (ulong)id;
            (player.thisPlayerModel = player.gameObject.AddComponent<SkinnedMeshRenderer>()).sharedMaterial = suit;
            player.gameObject.AddComponent<ViewStateManager>();
            player.gameObject.AddComponent<MoreCompanyCosmeticManager>();
            return player;
        }).ToArray();
        var plugin = new GameObject().AddComponent<MobiSuitPlugin>();
        Scan(plugin, scans);
        return (plugin, round.allPlayerScripts);
    }

    static void Scan(MobiSuitPlugin plugin, int scans)
    {
        for (; scans > 0; scans--, Thread.Sleep(260)) plugin.SendMessage("Update");
    }

    [Fact]
    public void StartKeepsAValidIdAndDisablesOnAnInvalidOne()
    {
        Assert.True(Start("76561198000000001", 0, 0).Item1.enabled);
        // With no players and no scans, enabled shows only what the plugin decided on creation.
        Assert.False(Start("123", 0, 0).Item1.enabled);
    }

    [Fact]
    public void ImportBuildsTheHiddenTemplateWithTheSuitMaterialAndTheRig()
    {
        var (plugin, players) = Start("76561198000000001", 1, 1);
        var template = plugin.Template;
        Assert.All(template.GetComponentsInChildren<MonoBehaviour>(), script => Assert.True(script is OffsetBuilder or RotationOffset));
        var renderer = template.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Equal((false, true, Rendering.ShadowCastingMode.TwoSided), (renderer.enabled, renderer.updateWhenOffscreen, renderer.shadowCastingMode));
        var offsets = template.GetComponent<OffsetBuilder>();
        // 1.5 and true are the Scale and RemoveHelmet that Start writes; the offset is rounded to
        // three places before comparing.
        Assert.Equal((1.5f, false, true, .5f), (offsets.rootScale.y, offsets.GenerateViewModel, offsets.RemoveHelmet, MathF.Round(offsets.rootPositionOffset.y, 3)));
        var material = renderer.sharedMaterial;
        Assert.Equal((players[0].thisPlayerModel.sharedMaterial.shader, new Color(.9f, .6f, .3f, 1), null, false),
            (material.shader, material.GetColor("_BaseColor"), material.GetTexture("_MaskMap"), material.IsKeywordEnabled("_ALPHATEST_ON")));
        Assert.True(material.GetTexture("_BaseColorMap") != null);

        var chest = template.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Chest);
        Assert.True(ReferencePose.GetRotations()["spine.002"] * chest.GetComponent<RotationOffset>().offset == chest.rotation);
        // 19 equals the number of entries in modelToAvatarBone.
        Assert.Equal(19, template.GetComponentsInChildren<RotationOffset>().Length);
    }

    [Fact]
    public void AssignPutsMobiOnTheConfiguredPlayerOnly()
    {
        var (plugin, players) = Start("76561198000000001", 2, 2);
        var model = players[0].GetComponent<MobiBodyReplacement>().replacementModel;
        // The template's renderer is disabled, so fully enabled renderers also show that this
        // model is a copy.
        Assert.True(model != plugin.Template && model.GetComponentsInChildren<Renderer>().All(renderer => renderer.enabled));
        Assert.Null(players[1].GetComponent<BodyReplacementBase>());
    }

    [Fact]
    public void RemoveTakesMobiOffADisconnectedPlayer()
    {
        var (plugin, players) = Start("76561198000000001", 1, 2);
        var model = players[0].GetComponent<MobiBodyReplacement>().replacementModel;
        players[0].disconnectedMidGame = true;
        Scan(plugin, 1);
        // Both checks use the overloaded ==, which treats destroyed objects as null;
        // Object.Destroy here acts at once, so one scan suffices.
        Assert.True(players[0].GetComponent<MobiBodyReplacement>() == null && model == null);
    }

    [Fact]
    public void HeldItemSitsInMobisRightHand()
    {
        var players = Start("76561198000000001", 2, 2).Item2;
        // The query is lazy: the items are made and placed only when Assert.Equal enumerates it,
        // after hand has been found.
        var positions = players.Select(player =>
        {
            var item = new GameObject().AddComponent<GrabbableObject>();
            (item.playerHeldBy, item.parentObject, item.itemProperties) = (player, new GameObject().transform, new Item());
            item.parentObject.localPosition = Vector3.one;
            item.SendMessage("LateUpdate");
            return item.transform.position.ToString();
        });
        var hand = players[0].GetComponent<MobiBodyReplacement>().replacementModel.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
        // Positions are compared as F2 strings, so small float error does not matter. Player 2 has
        // no Mobi, so its item stays at the unparented hold point, Vector3.one.
        Assert.Equal([hand.position.ToString(), Vector3.one.ToString()], positions);
    }
}
