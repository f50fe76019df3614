/*
 * Plain data pairing a reminder id with its text.
 */
using UnityEngine;
using Game.Contracts;
using Game.Core;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Game.Presentation
{
    public struct ReminderFired { public int id; public string text; }
}
