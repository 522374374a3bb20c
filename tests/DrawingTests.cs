/*
 * Runs the drawing side end to end. Each test builds a World with a small texture library and
 * spawns players with a tattoo string in their custom data. The string is a version prefix
 * followed by pipe-separated slot:id:colour groups, with an optional scale field. After each
 * change the test runs World.Frames and then inspects the per-slot SkinnedMeshRenderer shells
 * named "ValheimTattoo_" plus the slot name. The cases cover creating and removing shells, reusing
 * meshes, cutting under armour, the hide options, publishing through the ZDO and corpses.
 */
using System.Linq;
using UnityEngine;
using ValheimTattoos;
using Xunit;

public class DrawingTests
{
    /// <summary>
    /// Reads the shared material's main texture, so a test can tell the library's own texture from
    /// a masked copy by identity or by name.
    /// </summary>
    static Texture MainTex(SkinnedMeshRenderer r) => r.sharedMaterial.GetTexture("_MainTex");

    [Fact]
    public void Each_slot_gets_a_shell_over_the_body()
    {
        using var w = World.WithLibrary();
        // Two groups should give two shells, and the leg group's FF0000 is checked below as the
        // material colour red.
        Player p = World.Spawn("1|Chest:tattoo_7:FFFFFF|LeftLeg:paint_2:FF0000");
        World.Frames();
        SkinnedMeshRenderer body = p.GetComponent<VisEquipment>().m_bodyModel, chest = World.Shell(p.gameObject, "Chest");
        // Only renderers with the prefix are counted, which leaves the body renderer out, so two
        // means one shell per group.
        Assert.Equal(2, p.GetComponentsInChildren<SkinnedMeshRenderer>().Count(r => r.name.StartsWith("ValheimTattoo_")));
        Assert.True(chest.sharedMesh.vertexCount > 0);
        // The shell shares the body's bone array, and that is what makes it deform with the body.
        Assert.Equal(body.bones, chest.bones);
        Assert.Same(TattooLibrary.Get("tattoo_7"), MainTex(chest));
        Assert.Equal(new Color(1f, 0f, 0f), World.Shell(p.gameObject, "LeftLeg").sharedMaterial.GetColor(Shader.PropertyToID("_Color")));

        // Rewriting the string without the LeftLeg group must take that shell away once frames
        // have run.
        p.m_customData["ValheimTattoos"] = "1|Chest:tattoo_7:FFFFFF";
        World.Frames();
        Assert.Null(World.Shell(p.gameObject, "LeftLeg"));
    }

    [Fact]
    public void A_colour_only_edit_keeps_the_mesh_and_a_shape_edit_builds_a_new_one()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Chest:tattoo_7:FFFFFF");
        World.Frames();
        SkinnedMeshRenderer chest = World.Shell(p.gameObject, "Chest");
        Mesh mesh = chest.sharedMesh;
        // Only the colour field changes here, so the same Mesh object must survive while the
        // material colour moves to green.
        p.m_customData["ValheimTattoos"] = "1|Chest:tattoo_7:00FF00";
        World.Frames();
        Assert.Same(mesh, chest.sharedMesh);
        Assert.Equal(new Color(0f, 1f, 0f), chest.sharedMaterial.GetColor(Shader.PropertyToID("_Color")));

        // The fifth field is the scale, and changing it changes the shape, so a new mesh has to be
        // built.
        p.m_customData["ValheimTattoos"] = "1|Chest:tattoo_7:00FF00:1.5";
        World.Frames();
        Assert.NotSame(mesh, chest.sharedMesh);
        // Unity's overloaded == treats a destroyed object as null, so this checks that the old
        // mesh was destroyed and not just dropped.
        Assert.True(mesh == null);
    }

    [Fact]
    public void Armour_cuts_the_tattoo_only_where_it_covers()
    {
        using var w = World.WithLibrary();
        // The face's 16x16 tattoo goes through the mask first, so the chest's 8x8 one follows a larger one.
        Player p = World.Spawn("1|Face:tattoo_1:FFFFFF|Chest:tattoo_7:FFFFFF|LeftArm:tattoo_7:FFFFFF");
        var vis = p.GetComponent<VisEquipment>();
        // The chest armour's cover only affects the slots it reaches: the chest shell gets a
        // masked texture while the left arm keeps the library one.
        vis.SetChestItem("ArmorRagsChest", PlaceholderBody.ChestArmour());
        World.Frames();
        Assert.Equal("ValheimTattoo_Masked", MainTex(World.Shell(p.gameObject, "Chest")).name);
        Assert.Same(TattooLibrary.Get("tattoo_7"), MainTex(World.Shell(p.gameObject, "LeftArm")));

        // A finished 6x6 cut stays RGBA32 but is no longer readable, so it is not written into again.
        Mesh shell = World.Shell(p.gameObject, "Chest").sharedMesh;
        byte[] cover = ClothMask.Get(PlaceholderBody.ChestArmour());
        // With no target texture, Apply returns a new cut. Passing that cut back as the last
        // argument must still return a result.
        Texture2D finished = ClothMask.Apply("paint_3", shell, cover, null);
        Assert.NotNull(ClothMask.Apply("paint_3", shell, cover, null, finished));

        // An empty item name with a null mesh removes the armour, and the chest goes back to the
        // unmasked library texture.
        vis.SetChestItem("", null);
        World.Frames();
        Assert.Same(TattooLibrary.Get("tattoo_7"), MainTex(World.Shell(p.gameObject, "Chest")));
    }

    [Fact]
    public void The_hide_options_hide_their_slots_under_any_armour_but_not_while_editing()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Face:tattoo_7:FFFFFF|Chest:tattoo_7:FFFFFF|LeftArm:tattoo_7:FFFFFF|LeftLeg:tattoo_7:FFFFFF");
        // All three hide options are switched on in one chained assignment.
        Plugin.CfgHideUnderChestArmor.Value = Plugin.CfgHideFaceUnderHelmet.Value = Plugin.CfgHideLegsUnderLegArmor.Value = true;
        var vis = p.GetComponent<VisEquipment>();
        vis.SetChestItem("ArmorRagsChest", PlaceholderBody.ChestArmour());
        World.Frames();
        bool[] Shown() => new[] { "Face", "Chest", "LeftArm", "LeftLeg" }.Select(s => World.Shell(p.gameObject, s).enabled).ToArray();
        // With chest armour only, the chest and arm slots hide while the face and legs stay, so
        // the chest option also covers the arms.
        Assert.Equal(new[] { true, false, false, true }, Shown());

        vis.SetHelmetItem("HelmetLeather");
        vis.SetLegItem("ArmorRagsLegs", PlaceholderBody.LegArmour());
        World.Frames();
        // The helmet and the leg armour now hide the face and the legs as well.
        Assert.Equal(new[] { false, false, false, false }, Shown());
        // Opening the customization screen shows every shell again, whatever armour is worn.
        World.Open();
        Assert.Equal(new[] { true, true, true, true }, Shown());
    }

    [Fact]
    public void The_owner_publishes_its_tattoos_and_other_clients_draw_them()
    {
        using var w = World.WithLibrary();
        const string data = "1|Chest:tattoo_7:FFFFFF";
        Player me = World.Spawn(data);
        World.Frames();
        ZDO mine = me.GetComponent<ZNetView>().GetZDO();
        // The local owner copies its custom data string unchanged into the ZDO key
        // "ValheimTattoos_Data".
        Assert.Equal(data, mine.GetString("ValheimTattoos_Data"));

        // Owner 2 makes this a remote player, so its own Back data must not be drawn once the ZDO
        // says otherwise.
        Player other = World.Spawn("1|Back:paint_2:FFFFFF", owner: 2, name: "Other");
        // After the copy, the remote player's ZDO holds the owner's chest data, which is what gets
        // drawn.
        other.GetComponent<ZNetView>().GetZDO().CopyFrom(mine);
        World.Frames();
        Assert.NotNull(World.Shell(other.gameObject, "Chest"));
        Assert.Null(World.Shell(other.gameObject, "Back"));

        var s = World.Open();
        // tattoo_7 is the last library entry, so "next" moves the chest to none. The ZDO keeps the
        // old string until OnApply publishes the empty one.
        s.Arrows[3].Press();
        World.Frames();
        Assert.Equal(data, mine.GetString("ValheimTattoos_Data"));
        s.Pc.OnApply();
        World.Frames();
        Assert.Equal("", mine.GetString("ValheimTattoos_Data"));
    }

    [Fact]
    public void The_corpse_gets_the_tattoos_and_its_own_renderer()
    {
        using var w = World.WithLibrary();
        // Both a tattooed player and a bare one die, so each leaves a corpse.
        World.Spawn("1|Chest:tattoo_7:FFFFFF").OnDeath();
        World.Spawn(name: "Bare").OnDeath();
        World.Frames();
        // Sorting by name puts the bare player's corpse first, and both the expected array and the
        // indices below rely on that order.
        Ragdoll[] corpses = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).OrderBy(r => r.name).ToArray();
        Assert.Equal(new[] { "", "1|Chest:tattoo_7:FFFFFF" }, corpses.Select(r => r.GetComponent<ZNetView>().GetZDO().GetString("ValheimTattoos_Data")));
        // Every corpse gets exactly one TattooRenderer, even the one with an empty tattoo string.
        Assert.All(corpses, r => Assert.Single(r.GetComponentsInChildren<TattooRenderer>()));
        Assert.Null(World.Shell(corpses[0].gameObject, "Chest"));
        Assert.NotNull(World.Shell(corpses[1].gameObject, "Chest"));
    }
}
