// Stand-in for Jotunn's GUIManager (the Jotunn modding library, not available here): the canvases
// plug-ins hang their panels on, the game's fonts and colour, the input block while a panel is
// open, and the text and button makers. Nothing is drawn; the made objects hold their values.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>The GUI helpers of Jotunn.</summary>
    public class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _front;
        private static int _blocks;

        private Font _averiaSerif;
        private Font _averiaSerifBold;
        private Font _norseBold;

        public static GUIManager Instance { get { return _instance ?? (_instance = new GUIManager()); } }

        /// <summary>The canvas drawn over the game's own GUI.</summary>
        public static GameObject CustomGUIFront { get { return _front ? _front : _front = Layer("CustomGUIFront"); } }

        public Color ValheimOrange { get { return new Color(1f, 0.631f, 0.235f, 1f); } }

        public Font AveriaSerif { get { return _averiaSerif ? _averiaSerif : _averiaSerif = FontNamed("AveriaSerifLibre-Regular"); } }

        public Font AveriaSerifBold { get { return _averiaSerifBold ? _averiaSerifBold : _averiaSerifBold = FontNamed("AveriaSerifLibre-Bold"); } }

        public Font NorseBold { get { return _norseBold ? _norseBold : _norseBold = FontNamed("Norsebold"); } }

        /// <summary>True where the game runs with no graphics device, as a dedicated server does.</summary>
        public static bool IsHeadless()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        /// <summary>Each true holds the player's input until its matching false.</summary>
        public static void BlockInput(bool block)
        {
            _blocks = Mathf.Max(0, _blocks + (block ? 1 : -1));
        }

        /// <summary>A loaded sprite of that name, or null.</summary>
        public Sprite GetSprite(string name)
        {
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite.name == name) return sprite;
            }
            return null;
        }

        /// <summary>A text object under the parent, anchored, placed and sized as asked.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject made = new GameObject("Text", typeof(RectTransform));
            RectTransform rect = Place(made, parent, anchorMin, anchorMax, position, width, height);
            Text shown = made.AddComponent<Text>();
            shown.text = text;
            shown.font = font;
            shown.fontSize = fontSize;
            shown.color = color;
            if (outline)
            {
                made.AddComponent<Outline>().effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = made.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return made;
        }

        /// <summary>A button with an image and its label as a child text.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject made = new GameObject("Button", typeof(RectTransform));
            Place(made, parent, anchorMin, anchorMax, position, width, height);
            Image back = made.AddComponent<Image>();
            Button button = made.AddComponent<Button>();
            button.targetGraphic = back;
            GameObject label = CreateText(text, made.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange,
                true, Color.black, 0f, 0f, false);
            label.name = "Text";
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return made;
        }

        private static RectTransform Place(GameObject made, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            RectTransform rect = (RectTransform)made.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private static GameObject Layer(string name)
        {
            GameObject layer = new GameObject(name, typeof(RectTransform));
            layer.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Object.DontDestroyOnLoad(layer);
            return layer;
        }

        private static Font FontNamed(string name)
        {
            foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (font.name == name) return font;
            }
            // Nothing has loaded the game's fonts, so a blank one stands in under the same name.
            return new Font { name = name };
        }
    }
}
