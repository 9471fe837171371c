/*
 * Declares shared enums for prop kinds, soil tools, and byte-sized NPC packet kinds whose numeric
 * codes start at 1.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal enum AnimalPropKind { Pickup, Craft }
internal enum FoxNpcPacketKind : byte { Request = 1, Ack = 2, Villager = 3, Outlet = 4 }
internal enum FoxSoilToolKind { None, Hoe, Rake, Shovel }
