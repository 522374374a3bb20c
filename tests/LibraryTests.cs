/*
 * Checks how TattooLibrary gathers PNGs from three sources: the DLL, the Tattoos folder beside it
 * and the user folder. Ids are matched without regard to case, and the first source wins. Each
 * test builds a World without loading, writes images with World.Png and then calls Load. It then
 * reads back ids, display names, sizes, pixels and log lines.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimTattoos;
using Xunit;

public class LibraryTests
{
    static readonly Color32 Red = new Color32(200, 0, 0, 255), Blue = new Color32(0, 0, 200, 255);

    [Fact]
    public void The_library_lists_the_dll_then_the_builtin_folder_then_the_user_folder()
    {
        using var w = new World(load: false);
        World.Png(Path.Combine(w.ModDir, "Tattoos"), "tattoo_5.png", 8, 8, Red, Blue);
        World.Png(w.UserDir, "paint_3.png", 12, 4, Red, Red);
        World.Png(w.UserDir, "Tattoo_5.png", 4, 4, Blue, Blue);   // same id as the built-in one
        World.Png(w.UserDir, "tattoo_1.png", 4, 4, Blue, Blue);   // same id as the one in the DLL
        w.Load();

        Assert.Contains("Info: ValheimTattoos 1.0.3 carregado (3 tatuagens).", w.Log);
        // Five candidates give a count of three, because both duplicates are dropped. The ids keep
        // the order of the sources.
        Assert.Equal(new[] { "tattoo_1", "tattoo_5", "paint_3" }, Enumerable.Range(0, TattooLibrary.Count).Select(TattooLibrary.IdAt));
        Assert.Equal(new[] { "Tattoo 1", "Tattoo 5", "War paint 3", "gone (?)" },
            new[] { "tattoo_1", "tattoo_5", "paint_3", "gone" }.Select(TattooLibrary.DisplayName));
        // tattoo_1 keeps the DLL's 16x16 image and tattoo_5 the built-in 8x8 one, so both 4x4 user
        // copies lost.
        Assert.Equal((16, 16, 8, 8, 12, 4), (TattooLibrary.Get("tattoo_1").width, TattooLibrary.Get("tattoo_1").height,
            TattooLibrary.Get("tattoo_5").width, TattooLibrary.Get("tattoo_5").height, TattooLibrary.Get("paint_3").width, TattooLibrary.Get("paint_3").height));
        // Rows come bottom first, as the engine holds them; the one-pixel border is cleared.
        Color32[] px = TattooLibrary.GetPixels("tattoo_5", out _, out _);
        // In an 8-wide image the index is row*8+column. Row 1 lies in the bottom half, which Png
        // filled with Blue, and row 6 lies in the top half, which is Red. Index 0 is a border
        // pixel, so its alpha is 0.
        Assert.Equal((Blue, Red, 0), (px[1 * 8 + 3], px[6 * 8 + 3], (int)px[0].a));
    }

    [Fact]
    public void A_broken_png_is_skipped_and_reported_once()
    {
        using var w = new World(load: false);
        // A GUID in the id keeps this file's name distinct from any other test's.
        string id = "broken_" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(w.UserDir);
        File.WriteAllText(Path.Combine(w.UserDir, id + ".png"), "no image here");
        World.Png(w.UserDir, "tattoo_2.png", 8, 8, Red, Red);
        w.Load();

        Assert.Null(TattooLibrary.Get(id));
        // The second lookup of the same broken id must not log again, and the single warning
        // asserted below proves it.
        Assert.Null(TattooLibrary.Get(id));
        Assert.NotNull(TattooLibrary.Get("tattoo_2"));
        Assert.Single(w.Log, l => l.StartsWith("Warning: PNG inválido") && l.Contains(id));
    }
}
