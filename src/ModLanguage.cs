/*
 * Lists the language choices for the add-on's texts, with Auto first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    public enum ModLanguage
    {
        Auto,
        Russian,
        English
    }

}
