/*
 * Tests the tattoo editor's camera through the World harness. Each test spawns a tattooed player,
 * opens the editor and sets mouse input one frame ahead with ZInput. It then runs frames and
 * checks which way the player's "Visual" faces and where the cameras sit. HairSpace stands in for
 * a sibling mod: it records the Visual's facing when called, so the last test can check that the
 * spin is off during that call and back on after it.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimTattoos;
using Xunit;

namespace ValheimHairstyles
{
    // A sibling mod as the compatibility patch knows it: it rebuilds the character's visual.
    public static class HairSpace
    {
        /// <summary>
        /// Create sets this to the Visual's facing at the moment of the call; the third test
        /// compares it with the facing the player has after the call.
        /// </summary>
        public static Vector3 Seen;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Create(VisEquipment vis) { Seen = vis.transform.Find("Visual").localRotation * Vector3.forward; }
    }
}

public class CameraTests
{
    static Vector3 Facing(Player p) => p.transform.Find("Visual").localRotation * Vector3.forward;
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"{actual} is not {expected}");

    [Fact]
    public void Editing_frames_the_slot_and_the_game_camera_comes_back_after()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Back:tattoo_7:FFFFFF");
        Vector3 seen = default;
        // Records the position of each camera as it is about to cull. This lets the assertions see
        // where rendering happened, which can differ from w.Camera.
        Camera.CameraCallback look = c => seen = c.transform.position;
        Camera.onPreCull += look;
        try
        {
            var s = World.Open();
            // SetMouse stores the wheel for the next frame only, so after one frame a wheel step
            // of 1 is expected to leave TargetZoom at 0.06.
            ZInput.SetMouse(1f, Vector2.zero);
            World.Frames(1);
            Assert.Equal(0.06f, TattooCamera.TargetZoom, 3);
            // After Sliders[6] is set to 1 and 60 frames pass, the Visual should face -z. The
            // rendering camera should be 0.3 to 0.4 from the Spine2 bone, while w.Camera itself
            // stays at (0, 1.6, 4).
            s.Sliders[6].value = 1f;
            World.Frames(60);
            Near(new Vector3(0f, 0f, -1f), Facing(p));
            Transform spine = System.Array.Find(p.GetComponent<VisEquipment>().m_bodyModel.bones, b => b.name == "Spine2");
            Assert.InRange(Vector3.Distance(seen, spine.position), 0.3f, 0.4f);
            Near(new Vector3(0f, 1.6f, 4f), w.Camera.transform.position);

            // Within 4 frames of applying, rendering should be back at (0, 1.6, 4) and the Visual
            // facing +z again.
            s.Pc.OnApply();
            World.Frames(4);
            Near(new Vector3(0f, 1.6f, 4f), seen);
            Near(Vector3.forward, Facing(p));
        }
        finally { Camera.onPreCull -= look; }
    }

    [Fact]
    public void The_wheel_over_the_panel_is_ignored_a_right_drag_spins_and_a_middle_click_resets()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Chest:tattoo_7:FFFFFF");
        World.Open();
        var events = new GameObject("EventSystem").AddComponent<EventSystem>();
        // With the pointer flagged as over UI, the same wheel step must leave TargetZoom at 0.
        events.pointerOverUI = true;
        ZInput.SetMouse(1f, Vector2.zero);
        World.Frames(1);
        Assert.Equal(0f, TattooCamera.TargetZoom);

        events.pointerOverUI = false;
        ZInput.SetMouseButton(1, true);
        // A held right button with a horizontal delta of 10 in one frame is expected to turn the
        // facing to Euler(0, -40, 0) * forward, that is -4 degrees per unit of delta.
        ZInput.SetMouse(0f, new Vector2(10f, 0f));
        World.Frames(1);
        ZInput.SetMouseButton(1, false);
        Near(Quaternion.Euler(0f, -40f, 0f) * Vector3.forward, Facing(p));

        // Holding the middle button for 60 frames must bring the facing back to +z.
        ZInput.SetMouseButton(2, true);
        World.Frames(60);
        ZInput.SetMouseButton(2, false);
        Near(Vector3.forward, Facing(p));
    }

    [Fact]
    public void The_compat_patch_takes_the_spin_off_while_a_sibling_mod_rebuilds_the_visual()
    {
        using var w = World.WithLibrary();
        Player p = World.Spawn("1|Back:tattoo_7:FFFFFF");
        World.Open();
        World.Frames(60);
        // Called mid-edit, Create must see +z, while the player faces -z again afterwards. No log
        // line may contain "Compatibilidade".
        ValheimHairstyles.HairSpace.Create(p.GetComponent<VisEquipment>());
        Near(Vector3.forward, ValheimHairstyles.HairSpace.Seen);
        Near(new Vector3(0f, 0f, -1f), Facing(p));
        Assert.DoesNotContain(w.Log, l => l.Contains("Compatibilidade"));
    }
}
