/*
 * Holds the game's shared palette as inspector-set colors, reachable through a static instance
 * that is registered in Awake and cleared in OnDestroy. Team colors are looked up by team number,
 * and two static helpers wrap text in rich-text color tags for UI strings.
 */
using EvraRex;
using System;
using UnityEngine;
using Debug = EvraRex.Debug;

namespace chronicle
{
    public class ColorManager : MonoBehaviour
    {
        private static ColorManager _instance;
        public static ColorManager Instance
        {
            get
            {
                if(_instance == null)
                {
                    Debug.LogError("ColorManager instance is null!");
                }
                return _instance;
            }
        }



        [Header("Resources")]
        public Color health;
        public Color mana;
        public Color stamina;
        public Color xp;

        [Header("Elements")]
        public Color heat;
        public Color cold;

        [Header("Other")]
        public Color castBar;
        public Color battleText;

        [Header("Action Bar")]
        public Color actionBarCooldown;
        public Color actionBarCooldownOverlay;
        public Color actionBarNotUsableOverlay;
        public Color actionBarBlockedOverlay;

        [Header("Tooltip")]
        public Color tooltipInfo1;
        public Color tooltipInfo2;

        [Header("Teams")]
        public TeamColors teamRed;
        public TeamColors teamBlue;
        public TeamColors teamAmber;
        public TeamColors teamGreen;

        /// <summary>
        /// Serializable so each team's three shades are edited inline in the inspector.
        /// </summary>
        [Serializable]
        public struct TeamColors
        {
            public Color main;
            public Color lite;
            public Color deep;
        }


        void Awake()
        {
            Debug.Log($"- {Debug.Colorize("[ColorManager]", Debug.blue)} loaded");
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }


        public TeamColors TeamColorsOf(int _team)
        {
            // Teams 1 to 4 map to red, blue, amber and green. Any other number, including 0,
            // returns a default struct whose colors are all transparent black.
            switch(_team)
            {
                case 1:
                    return teamRed;
                case 2:
                    return teamBlue;
                case 3:
                    return teamAmber;
                case 4:
                    return teamGreen;
                default:
                    return new();
            }
        }

        public static string ColorizeString(string _text, Color _color) => $"{GetColorString(_color)}{_text}</color>";
        /// <summary>
        /// ToHtmlStringRGB drops alpha, so pure red gives "&lt;color=#FF0000&gt;" whatever its
        /// transparency. ColorizeString appends the matching closing tag.
        /// </summary>
        public static string GetColorString(Color _color) => $"<color=#{ColorUtility.ToHtmlStringRGB(_color)}>";
    }
}
