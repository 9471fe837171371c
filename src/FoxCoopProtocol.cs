/*
 * Packs one fox player's replicated state into a fixed 48-byte little-endian packet that starts
 * with an eight-byte marker and a version byte. Unpacking succeeds only if the marker, version,
 * flag bits, palette and clip indices, zeroed padding and value ranges all pass. Decoded states
 * are then kept per owner in a buffer. The buffer takes a packet when it names a new object for
 * that owner or carries a later sequence number than the stored one. MatchesOwner lets callers
 * check a packet's claimed owner and object against the real ones.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace AskaWolfPrototype;

internal static class FoxCoopProtocol
{
    internal const byte Version = 1;
    /// <summary>
    /// Layout: marker 0-7, version 8, flags 9, coat 10, eye 11, clip 12, padding 13-15, then owner,
    /// object id, sequence and animation at 16-31, time, yaw and hit floats at 32-43, and padding
    /// 44-47.
    /// </summary>
    internal const int Size = 48;
    internal static readonly byte[] Magic = new byte[] { (byte)'A',(byte)'S',(byte)'K',(byte)'A',(byte)'F',(byte)'O',(byte)'X',0 };

    internal static readonly string[] Clips =
    {
        "wolf_idle","wolf_walk","wolf_trot","wolf_sprint","wolf_attack1","wolf_death","wolf_dodge",
        "fox_scurry","fox_jump_takeoff","fox_jump_air","fox_jump_fall","fox_jump_land","fox_hit","fox_dig",
        "fox_pickup","fox_drink","fox_eat","fox_lie_down","fox_sleep","fox_wake","fox_sit_down","fox_sit","fox_sit_up",
        "fox_emote_wave","fox_emote_cheer","fox_emote_wave_seated","fox_emote_cheer_seated","fox_chair_sit",
        "fox_chair_sit_down","fox_chair_sit_up","fox_chair_wave","fox_chair_cheer","fox_chair_eat","fox_chair_drink",
        "fox_chop_side","fox_chop_down","fox_soil_rake","fox_build_strike","fox_skin_pull","fox_gather_low",
        "fox_gather_tug","fox_gather_raised","fox_gather_high","fox_gather_care","fox_craft_work","fox_anvil_tap",
        "fox_anvil_idle","fox_bellows_up","fox_bellows_down","fox_bellows_push","fox_bellows_return",
        "fox_ritual_channel","fox_ritual_boon","fox_research","fox_light_fire","fox_swim","fox_crouch_idle",
        "fox_crouch_walk","fox_slide","fox_slide_end","fox_ladder_idle","fox_ladder_step_left",
        "fox_ladder_step_right","fox_ladder_enter","fox_ladder_exit","fox_ladder_slide","fox_holdfast","fox_vault",
        "fox_vault_exit","fox_carpentry_idle","fox_carpentry_draw","fox_carpentry_rotate","fox_paint_work",
        "fox_dye_work","fox_heal","fox_pet","fox_horn_call","fox_soul_gather","fox_warm_fire","fox_stop_move",
        "fox_door_open","fox_equip","fox_stow","fox_drop_low","fox_drop_front","fox_push_idle","fox_push",
        "fox_rope_pull","fox_fish_cast","fox_fish_wait","fox_fish_pull","fox_row_idle","fox_row","fox_oars_on",
        "fox_oars_off","fox_anchor_pull","fox_anchor_drop","fox_steer_idle","fox_steer_push","fox_steer_pull",
        "fox_steer_push_enter","fox_steer_push_return","fox_steer_pull_enter","fox_steer_enter","fox_steer_exit",
        "fox_bow_idle","fox_bow_draw","fox_bow_aim","fox_bow_shoot","fox_bow_reload","fox_guard",
        "fox_shield_bash","fox_strike_side1","fox_strike_side2","fox_strike_heavy","fox_strike_lunge",
        "fox_strike_air","fox_stagger","fox_block_hit","fox_knockdown_belly","fox_knockdown_back",
        "fox_recover_belly","fox_recover_back","fox_stunned","fox_play_dead","fox_revive","fox_taunt",
        "fox_greet","fox_toast","fox_toast_seated","fox_soil_fail","fox_fish_cast_seated","fox_fish_wait_seated",
        "fox_fish_pull_seated","fox_bow_aim_walk","fox_guard_walk","fox_strike_bite","fox_chair_toast"
    };

    /// <summary>
    /// An unknown name makes IndexOf return -1, which Max clamps to 0, so it encodes as the first
    /// clip. The result fits a byte only while the table has at most 256 entries.
    /// </summary>
    internal static byte ClipId(string clip)
    {
        var index = Array.IndexOf(Clips, clip);
        return (byte)Math.Max(0, index);
    }

    internal static bool IsOurs(ReadOnlySpan<byte> data) => data.Length >= Magic.Length && data[..Magic.Length].SequenceEqual(Magic);
    /// <summary>
    /// Compares with wraparound: the unsigned difference read as signed is positive when incoming
    /// is less than 2^31 ahead. So 0 is newer than 4294967295 (difference 1), while 5 against 10
    /// gives -5 and is not newer.
    /// </summary>
    internal static bool Newer(uint incoming, uint current) => unchecked((int)(incoming - current)) > 0;

    internal static bool MatchesOwner(int sender, int claimedOwner, uint claimedObject,
        int actualOwner, uint actualObject, bool serverRelay)
    {
        // Needs a nonzero object id equal to the real one and a claimed owner equal to the real
        // owner; unless the packet came through a server relay, the sender must also be that
        // owner.
        return claimedObject != 0 && claimedObject == actualObject &&
               claimedOwner == actualOwner && (serverRelay || sender == actualOwner);
    }

    internal static byte[] Encode(FoxNetState state)
    {
        var bytes = new byte[Size];
        Magic.CopyTo(bytes, 0);
        bytes[8] = Version;
        // Bit 0 is fox form and bit 1 is visibility; TryDecode rejects a packet with any other bit
        // set.
        bytes[9] = (byte)((state.Fox ? 1 : 0) | (state.Visible ? 2 : 0));
        bytes[10] = state.Coat;
        bytes[11] = state.Eye;
        bytes[12] = state.Clip;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), state.Owner);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(20), state.ObjectId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(24), state.Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(28), state.Animation);
        WriteFloat(bytes, 32, state.Time);
        WriteFloat(bytes, 36, state.Yaw);
        WriteFloat(bytes, 40, state.Hit);
        return bytes;
    }

    private static void WriteFloat(byte[] bytes, int offset, float value)
    {
        // Floats travel as their raw IEEE bits in little-endian order, so both ends read the same
        // value whatever the host byte order.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset), BitConverter.SingleToInt32Bits(value));
    }

    private static float ReadFloat(ReadOnlySpan<byte> bytes, int offset)
    {
        return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(bytes[offset..]));
    }

    internal static bool TryDecode(ReadOnlySpan<byte> data, out FoxNetState state)
    {
        state = default;
        // The coat, eye and clip bytes are checked against the table lengths, so a decoded state
        // can index those tables directly.
        if (data.Length != Size || !IsOurs(data) || data[8] != Version || (data[9] & ~3) != 0 ||
            data[10] >= FoxPalette.Coats.Length || data[11] >= FoxPalette.Eyes.Length || data[12] >= Clips.Length)
            return false;
        // Padding bytes must be zero; a packet with anything there is refused.
        if (data[13] != 0 || data[14] != 0 || data[15] != 0 || BinaryPrimitives.ReadUInt32LittleEndian(data[44..]) != 0)
            return false;
        var owner = BinaryPrimitives.ReadInt32LittleEndian(data[16..]);
        var id = BinaryPrimitives.ReadUInt32LittleEndian(data[20..]);
        var time = ReadFloat(data, 32);
        var yaw = ReadFloat(data, 36);
        var hit = ReadFloat(data, 40);
        // Owner must be positive and the id nonzero. Time must lie in 0-120, yaw in 0-360 and hit
        // in 0 to the damage reaction duration. NaN and infinities fail IsFinite before the range
        // checks. Sequence and animation are not checked.
        if (owner <= 0 || id == 0 || !float.IsFinite(time) || time < 0f || time > 120f ||
            !float.IsFinite(yaw) || yaw < 0f || yaw > 360f || !float.IsFinite(hit) || hit < 0f || hit > FoxDamageReaction.Duration)
            return false;
        state = new(owner, id, BinaryPrimitives.ReadUInt32LittleEndian(data[24..]), (data[9] & 1) != 0,
            (data[9] & 2) != 0, data[10], data[11], data[12],
            BinaryPrimitives.ReadUInt32LittleEndian(data[28..]), time, yaw, hit);
        return true;
    }
}

internal sealed class FoxCoopStateBuffer
{
    /// <summary>
    /// Keyed by owner; each entry holds the latest accepted state and the local time it arrived.
    /// </summary>
    internal readonly Dictionary<int, (FoxNetState State, float ReceivedAt)> Entries = new();

    internal bool Accept(FoxNetState state, float now, out bool first)
    {
        // A missing entry or a changed object id makes this the first state for that object. It is
        // then stored whatever its sequence, so a new object whose counter starts low is not
        // blocked.
        first = !Entries.TryGetValue(state.Owner, out var old) || old.State.ObjectId != state.ObjectId;
        // For the same object, an equal sequence (duplicate) or an older one is dropped.
        if (!first && !FoxCoopProtocol.Newer(state.Sequence, old.State.Sequence)) return false;
        Entries[state.Owner] = (state, now);
        return true;
    }

    internal void Clear() => Entries.Clear();
}
