/*
 * A serializable skin record for JsonUtility: per-part key, colour and paint image entries, plus
 * whole-character colours, preset indexes and layer values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
[Serializable] public sealed class SwingCharacterSkinEntry { public string key, color, paintPng; }
[Serializable]
public sealed class SwingCharacterSkinData {
  public string format="swing.skin/1";
  public List<SwingCharacterSkinEntry> parts=new List<SwingCharacterSkinEntry>();
  public string skinColor="#B97854", eyeColor="#54B8FF", clothingColor="", accessoryColor="#151a22", facialHairColor="";
  public int eyePreset, facePreset, outfitPreset;
  public int headgear, facialHair, medals;   // extras
  public int cape, coat, realCloth;          // cape/coat/real-cloth layers
  /// <summary>
  /// A deep copy by JSON round trip, so the copy shares neither the parts list nor its entries with
  /// the original.
  /// </summary>
  public SwingCharacterSkinData Clone() { return JsonUtility.FromJson<SwingCharacterSkinData>(JsonUtility.ToJson(this)); }
}
}
