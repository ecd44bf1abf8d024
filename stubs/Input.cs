// Stand-in for Unity's input system (UnityEngine.InputSystem) and for the InputUtils library
// (LethalCompanyInputUtils.Api): each [InputAction] property of an LcInputActions gets its action,
// bound to its path; pressing a binding performs every action bound to it.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public InputAction action;
        }

        public InputAction(string name, string binding)
        {
            this.name = name;
            this.binding = binding;
            InputSystem.actions.Add(this);
        }

        public string name { get; }
        public string binding { get; }
        public event Action<CallbackContext> performed;
        internal void Perform() => performed?.Invoke(new CallbackContext { action = this });
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> actions = new List<InputAction>();

        /// <summary>A key or button at this control path is pressed.</summary>
        public static void Press(string path)
        {
            foreach (InputAction a in actions.ToArray())
                if (string.Equals(a.binding, path, StringComparison.OrdinalIgnoreCase)) a.Perform();
        }
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
        public string KbmPath { get; }
        public string Name { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (p.GetCustomAttribute<InputActionAttribute>() is InputActionAttribute a)
                    p.SetValue(this, new InputAction(a.Name ?? p.Name, a.KbmPath));
        }
    }
}
