/*
 * Unit tests for the static ZencontrolFrame helpers. They cover parsing of reply and event frames,
 * whose last byte is an XOR checksum. They also cover conversions between percent and arc level,
 * clamped fade seconds, address bitmaps and gear-type masks.
 */
using SOLNOTEC.Device.Zencontrol;
using Xunit;

namespace Tests;

public class ZencontrolFrameTests
{
    [Fact]
    public void Parse_takes_replies_and_events_and_rejects_bad_frames()
    {
        // The last byte is the XOR of the first four, so the frame parses; byte 1 comes back as
        // Seq and byte 3 as ErrorCode.
        ZencontrolFrame reply = ZencontrolFrame.parse([0xA3, 9, 1, 0xB8, 0xA3 ^ 9 ^ 1 ^ 0xB8])!;
        Assert.True(reply.isError);
        Assert.Equal(9, reply.Seq);
        Assert.Equal(0xB8, reply.ErrorCode);
        // The checksum byte 0 does not match the XOR of the other bytes, so parse returns null.
        Assert.Null(ZencontrolFrame.parse([0xA1, 9, 1, 0x10, 0x00]));
        // Rejected although its checksum matches.
        Assert.Null(ZencontrolFrame.parse([0xB1, 9, 0, 0xB1 ^ 9]));
        // Bytes 2 to 7 come back as the hex Mac "010203040506", and bytes 8 and 9 as Target 42;
        // data byte 77 follows the length byte 1.
        byte[] ev = [0x5A, 0x43, 1, 2, 3, 4, 5, 6, 0, 42, 0x03, 1, 77, 0];
        // The checksum covers the 13 bytes before its slot.
        ev[13] = ZencontrolFrame.checksum(ev, 13);
        ZencontrolFrame e = ZencontrolFrame.parse(ev)!;
        Assert.True(e.isEvent);
        Assert.Equal(42, e.Target);
        Assert.Equal("010203040506", e.Mac);
        Assert.Equal([77], e.Data);
    }

    [Fact]
    public void Levels_fades_bitmaps_and_gear_types_convert()
    {
        Assert.Equal(1, ZencontrolFrame.percent(1));
        Assert.Equal(0, ZencontrolFrame.arc(0));
        // Arcs clamp at 254: 150 percent gives 254, not 381.
        Assert.Equal(254, ZencontrolFrame.arc(150));
        Assert.Equal(0, ZencontrolFrame.fadeSeconds(-5));
        Assert.Equal(65535, ZencontrolFrame.fadeSeconds(100_000_000));
        // Arc in D0, the fade's seconds big-endian in D1:D2.
        byte[] fade = ZencontrolFrame.customFade(3, 7, 300, 300);
        Assert.Equal([0x04, 3, 0xB4, 7, 254, 0x01, 0x2C, ZencontrolFrame.checksum(fade, 7)], fade);
        // Each byte holds eight addresses, lowest bit first: byte 1 bit 1 is 9, byte 7 bit 7 is
        // 63.
        Assert.Equal([0, 9, 63], ZencontrolFrame.addresses([0x01, 0x02, 0, 0, 0, 0, 0, 0x80]));
        // Bytes are read little-endian: 0x80, 0x01 gives 0x180.
        Assert.Equal(0x00000180u, ZencontrolFrame.gearType([0x80, 0x01, 0, 0]));
        Assert.True(ZencontrolFrame.isRelay(ZencontrolFrame.tRelay | ZencontrolFrame.tEmergency));
        Assert.False(ZencontrolFrame.isRelay(ZencontrolFrame.tRelay | ZencontrolFrame.tLed));
    }
}
