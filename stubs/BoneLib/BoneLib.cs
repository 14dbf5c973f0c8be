// Stand-in for BoneLib, a mod library: the player's rig as the host hands it over, and the BoneMenu
// pages and buttons, which a host can read and press.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static BaseController LeftController { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static RigManager RigManager { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public Color Color { get; }
    }

    public class FunctionElement : Element
    {
        private readonly Action _action;

        public FunctionElement(string name, Color color, Action action) : base(name, color) => _action = action;

        public void Press() => _action();
    }

    public class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// maxElements is ignored in this stub; in BoneLib it limits how many elements one page
        /// shows.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink) Elements.Add(page);
            return page;
        }

        public void RemoveAll() => Elements.Clear();

        public FunctionElement CreateFunction(string name, Color color, Action action)
        {
            var element = new FunctionElement(name, color, action);
            Elements.Add(element);
            return element;
        }
    }
}
