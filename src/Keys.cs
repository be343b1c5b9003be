using System;
using UnityEngine;

namespace S1WantedStars;

/// <summary>Reads the debug keys named in the settings.</summary>
internal static class Keys
{
    /// <summary>True in the frame the named key goes down; a name that is no key gives false.</summary>
    public static bool Pressed(string name) =>
        Enum.TryParse(name, true, out KeyCode k) && Enum.IsDefined(k) && Input.GetKeyDown(k);
}
