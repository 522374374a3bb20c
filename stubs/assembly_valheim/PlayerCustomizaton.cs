// Stand-in for the game's character-customization screen (the name is the game's own spelling) and for the
// scene it lives in: CreateScreen builds what the scene holds, a full-screen overlay canvas with the root panel,
// the wood frame, a label, the hair sliders (with fill and their sound script) and the hair arrow buttons,
// whose clicks are persistent listeners, as the editor sets them.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCustomizaton : MonoBehaviour
{
    public GameObject m_rootPanel;
    public Slider m_hairLevel;
    public Slider m_hairTone;

    private Player GetPlayer() => Player.m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancel() { m_rootPanel.SetActive(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApply() { m_rootPanel.SetActive(false); }

    public void OnHairLeft() { }
    public void OnHairRight() { }

    // The screen, open. Without arrows, the screen has no hair or beard buttons.
    public static PlayerCustomizaton CreateScreen(bool withArrows = true)
    {
        var canvasGo = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        var canvasRt = (RectTransform)canvasGo.transform;
        canvasRt.sizeDelta = new Vector2(Screen.width, Screen.height);
        canvasRt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        var font = new TMP_FontAsset { name = "Norse" };

        RectTransform Child(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }
        RectTransform Stretch(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; return rt; }

        RectTransform screen = Stretch(Child("PlayerCustomizaton", canvasRt, Vector2.zero, Vector2.zero));
        var pc = screen.gameObject.AddComponent<PlayerCustomizaton>();
        RectTransform root = Stretch(Child("RootPanel", screen, Vector2.zero, Vector2.zero));
        pc.m_rootPanel = root.gameObject;

        RectTransform wood = Child("WoodFrame", root, new Vector2(-600f, 0f), new Vector2(420f, 640f));
        wood.gameObject.AddComponent<Image>().sprite = new Sprite { name = "woodpanel" };
        var label = Child("HairLabel", wood, new Vector2(0f, 200f), new Vector2(200f, 30f)).gameObject;
        var text = label.AddComponent<TextMeshProUGUI>();
        text.text = "Hair";
        text.fontSize = 20f;
        text.font = font;
        label.AddComponent<Localize>();

        var sfx = new GameObject("sfx_gui_button");
        Slider MakeSlider(string name, float y)
        {
            RectTransform rt = Child(name, wood, new Vector2(0f, y), new Vector2(250f, 24f));
            rt.gameObject.AddComponent<Image>();
            var s = rt.gameObject.AddComponent<Slider>();
            RectTransform fill = Stretch(Child("Fill", Stretch(Child("Fill Area", rt, Vector2.zero, Vector2.zero)), Vector2.zero, Vector2.zero));
            fill.gameObject.AddComponent<Image>();
            s.fillRect = fill;
            rt.gameObject.AddComponent<SliderSfx>();
            return s;
        }
        pc.m_hairTone = MakeSlider("HairTone", 120f);
        pc.m_hairLevel = MakeSlider("HairLevel", 80f);

        if (withArrows)
            foreach (var (name, x) in new[] { ("OnHairLeft", -150f), ("OnHairRight", 150f) })
            {
                RectTransform rt = Child(name.Substring(2), wood, new Vector2(x, 200f), new Vector2(30f, 30f));
                rt.gameObject.AddComponent<Image>();
                rt.gameObject.AddComponent<Button>().onClick.AddPersistentListener(pc, name);
                rt.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
            }
        else
            new GameObject("MenuButton").AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
        return pc;
    }
}
