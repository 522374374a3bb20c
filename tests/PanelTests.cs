/*
 * Drives the tattoo panel that the plug-in adds to the customization screen. World.Open builds the
 * screen, and the tests press arrows and set sliders, then read the player's custom data string,
 * the labels and the preview. Arrows[1] moves to the next slot, and Arrows[2] and Arrows[3] step
 * the tattoo back and forward. Sliders 0 to 2 set red, green and blue, sliders 3 to 5 set size,
 * height and side, and slider 6 sets zoom.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimTattoos;
using Xunit;

public class PanelTests
{
    static string Slot(Player p, TattooSlot slot)
    {
        // Parses the stored string and formats the slot's entry as id:RRGGBB. It returns null when
        // the slot holds nothing.
        TattooEntry e = TattooSet.Parse(World.Data(p)).Get(slot);
        return e == null ? null : e.Id + ":" + ColorUtility.ToHtmlStringRGB(e.Color);
    }

    [Fact]
    public void The_panel_sits_beside_the_wood_frame_and_edits_the_character()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Chest:tattoo_7:112233");
        var s = World.Open();
        Assert.Equal("woodpanel", s.Panel.GetComponent<Image>().sprite.name);
        Vector3[] wood = new Vector3[4], panel = new Vector3[4];
        ((RectTransform)s.Pc.m_rootPanel.transform.Find("WoodFrame")).GetWorldCorners(wood);
        s.Panel.GetWorldCorners(panel);
        // GetWorldCorners fills corners in the order bottom-left, top-left, top-right,
        // bottom-right. So the panel's left edge sits 10 units right of the frame's right edge,
        // and their tops line up.
        Assert.Equal((wood[2].x + 10f, wood[2].y), (panel[0].x, panel[1].y));
        Assert.Equal(new[] { "Tattoos", "Chest", "Tattoo 7  <size=70%>(4/4)</size>", "Red", "Green", "Blue", "Size", "Height", "Side", "Zoom" }, s.Texts);
        RawImage preview = s.Panel.Find("Preview/Tattoo").GetComponent<RawImage>();
        Assert.Same(TattooLibrary.Get("tattoo_7"), preview.texture);

        s.Sliders[0].value = 1f;
        s.Sliders[3].value = 1.5f;
        s.Sliders[6].value = 0.5f;
        // Each slider change is written back at once. Red becomes FF while green and blue stay 22
        // and 33, and the full form adds scale, height and side as :1.5:0:0.
        Assert.Equal("1|Chest:tattoo_7:FF2233:1.5:0:0", World.Data(p));
        Assert.Equal(1f, preview.color.r);
        // Zoom is not stored in the data string. It goes to TattooCamera.TargetZoom instead.
        Assert.Equal(0.5f, TattooCamera.TargetZoom);
        World.Frames();
        Assert.NotNull(World.Shell(p.gameObject, "Chest"));

        s.Arrows[1].Press();
        s.Arrows[1].Press();
        // Two presses go Chest, then Back, then Left arm. The empty slot shows None and disables
        // the colour sliders, and for an arm the side label reads Rotate.
        Assert.Equal(("Left arm", "None", "Rotate", false), (s.SlotLabel, s.TattooLabel, s.Texts[8], s.Sliders[0].interactable));

        // Disabling the customization component must deactivate the panel within a few frames.
        s.Pc.enabled = false;
        World.Frames(4);
        Assert.False(s.Panel.gameObject.activeSelf);
    }

    [Fact]
    public void Without_the_screens_arrows_the_panel_makes_its_own_that_click_with_the_game_sound()
    {
        using var w = World.WithLibrary();
        World.Spawn("1|Chest:tattoo_7:112233");
        // Without the screen's own arrows, the panel builds four text buttons.
        var s = World.Open(withArrows: false);
        Assert.Equal(new[] { "<", ">", "<", ">" }, s.Arrows.Select(a => a.GetComponentInChildren<TMPro.TMP_Text>().text));
        s.Arrows[1].Press();
        Assert.Equal("Back", s.SlotLabel);
        // A single cloned button sound object after one press shows that the click used the game's
        // sound.
        Assert.Single(Resources.FindObjectsOfTypeAll(typeof(GameObject)), o => o.name == "sfx_gui_button(Clone)");
    }

    [Fact]
    public void War_paint_starts_white_and_keeps_its_colour_while_skin_tattoos_take_the_bodys_tone()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Face:tattoo_7:112233");
        var s = World.Open();
        s.Arrows[1].Press();
        Button next = s.Arrows[3];
        next.Press();
        // A skin tattoo stepped into from none comes up as 112233.
        Assert.Equal("tattoo_1:112233", Slot(p, TattooSlot.Chest));
        next.Press();
        // War paint comes up white instead.
        Assert.Equal("paint_2:FFFFFF", Slot(p, TattooSlot.Chest));
        s.Sliders[1].value = 0f;
        next.Press();
        // Setting green to 0 on white gives FF00FF, and the next war paint keeps that colour.
        Assert.Equal("paint_3:FF00FF", Slot(p, TattooSlot.Chest));
        next.Press();
        // Going back to a skin tattoo returns to 112233, so the paint colour does not carry over.
        Assert.Equal("tattoo_7:112233", Slot(p, TattooSlot.Chest));
    }

    [Fact]
    public void The_tattoo_cycle_runs_none_each_tattoo_none_and_wraps_both_ways()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Chest:gone:000000");
        var s = World.Open();
        // An id missing from the library is shown with "(?)" after it.
        Assert.Equal("gone (?)", s.TattooLabel);
        s.Arrows[3].Press();
        // "Next" from an unknown id lands on the first library entry.
        Assert.Equal("tattoo_1:000000", Slot(p, TattooSlot.Chest));
        s.Arrows[2].Press();
        Assert.Equal("None", s.TattooLabel);
        s.Arrows[2].Press();
        // "Back" from none wraps to the last entry, numbered 4 of 4.
        Assert.Equal("Tattoo 7  <size=70%>(4/4)</size>", s.TattooLabel);
        s.Arrows[3].Press();
        // "Next" from the last entry wraps to none. With no entries left, the key is removed from
        // the custom data altogether.
        Assert.Null(World.Data(p));
    }

    [Fact]
    public void Apply_keeps_the_choice_and_Cancel_brings_back_the_snapshot()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Back:paint_2:FFFFFF");
        var s = World.Open();
        s.Arrows[3].Press();
        s.Sliders[3].value = 2f;
        s.Pc.OnApply();
        // Apply stores the new paint with scale 2, written out in the full form with height and
        // side 0.
        World.Frames(3);
        const string stored = "1|Back:paint_3:FFFFFF:2:0:0";
        Assert.Equal(stored, World.Data(p));
        Assert.Equal(2f, TattooSet.Parse(stored).Get(TattooSlot.Back).Scale);

        s.Pc.m_rootPanel.SetActive(true);
        // Reopening takes a new snapshot and refreshes the label from the stored data.
        World.Frames(2);
        Assert.StartsWith("War paint 3", s.TattooLabel);
        s.Arrows[3].Press();
        Assert.NotEqual(stored, World.Data(p));
        // Cancel puts back the snapshot taken when the panel reopened, not the string from before
        // the first apply.
        s.Pc.OnCancel();
        Assert.Equal(stored, World.Data(p));
    }

    [Fact]
    public void Parse_drops_bad_groups_and_keeps_numbers_in_range()
    {
        // A version other than 1 drops every group.
        Assert.Empty(TattooSet.Parse("2|Chest:tattoo_1:FF0000").Entries);
        // An unknown slot, a group with too few fields and an empty id are each dropped. The Face
        // group survives despite its bad fields.
        TattooSet set = TattooSet.Parse("1|Nope:a:FF0000|Chest:b|Back::FF0000|Face:c:zz:9:-5:x");
        TattooEntry e = Assert.Single(set.Entries, kv => kv.Key == TattooSlot.Face).Value;
        // A bad colour gives the default colour, 9 is clamped to 2, -5 to -1, and a non-number
        // gives 0.
        Assert.Equal(("c", new TattooEntry().Color, 2f, -1f, 0f), (e.Id, e.Color, e.Scale, e.OffsetV, e.OffsetH));
        Assert.Single(set.Entries);

        set.Entries[TattooSlot.Chest] = new TattooEntry { Id = "a:b|c", Color = new Color(1f, 0f, 0f) };
        // ':' and '|' are removed from the id when it is serialized, so "a:b|c" is written as abc.
        // The Face colour 14171F is the default colour from the assertion above.
        Assert.Equal("1|Face:c:14171F:2:-1:0|Chest:abc:FF0000:1:0:0", set.Serialize());
    }
}
