/*
 * Unit tests of the CanFrame factories, their length and null checks, and the text forms. Also
 * tests CanChannelConfig's duplicate-index check and the channel constructor's receive-capacity
 * guard.
 */
using CanLink.Core;

namespace CanLink.Core.Tests;

public class CanFrameTests
{
    [Fact]
    public void Factories_SetFlagsAndDataLength()
    {
        CanFrame standard = CanFrame.Create(0x123, [1, 2, 3]);
        CanFrame extended = CanFrame.Create(0x1ABCDE, [1], isExtended: true);
        CanFrame fd = CanFrame.CreateCanFd(0x10, new byte[64]);
        CanFrame remote = CanFrame.CreateRemote(0x20, 8);

        // Comparing tuples checks all flags and the length of a frame in one assertion.
        Assert.Equal((false, false, false, 3), (standard.IsExtended, standard.IsRemote, standard.IsCanFd, (int)standard.DataLength));
        Assert.True(extended.IsExtended);
        Assert.Equal((true, false, 64), (fd.IsCanFd, fd.IsRemote, (int)fd.DataLength));
        Assert.Equal((true, false, 8), (remote.IsRemote, remote.IsCanFd, (int)remote.DataLength));
    }

    [Fact]
    public void Factories_RefuseTooLongOrNullData()
    {
        // One byte over each limit must throw: 8 data bytes for classic frames, 64 for CAN FD, and
        // a remote length of 8.
        Assert.Throws<ArgumentException>(() => CanFrame.Create(1, new byte[9]));
        Assert.Throws<ArgumentException>(() => CanFrame.CreateCanFd(1, new byte[65]));
        Assert.Throws<ArgumentOutOfRangeException>(() => CanFrame.CreateRemote(1, 9));
        Assert.Throws<ArgumentNullException>(() => CanFrame.Create(1, null!));
        Assert.Throws<ArgumentNullException>(() => CanFrame.CreateCanFd(1, null!));
    }

    [Fact]
    public void ToString_ShowsTypePaddedIdAndHexData()
    {
        // Standard IDs are padded to three hex digits and extended IDs to eight. Data is printed
        // as uppercase hex with no separators. A remote frame of length 2 prints as 0000.
        Assert.Equal("[DATA] ID=0x001 Len=2 Data=0AFF", CanFrame.Create(1, [0x0A, 0xFF]).ToString());
        Assert.Equal("[DATA] ID=0x00000001 Len=0 Data=", CanFrame.Create(1, [], isExtended: true).ToString());
        Assert.Equal("[FD] ID=0x321 Len=1 Data=7F", CanFrame.CreateCanFd(0x321, [0x7F]).ToString());
        Assert.Equal("[RTR] ID=0x456 Len=2 Data=0000", CanFrame.CreateRemote(0x456, 2).ToString());
        Assert.Equal("0102", CanFrame.Create(1, [1, 2]).DataToHexString());
        Assert.Equal(string.Empty, CanFrame.Create(1, []).DataToHexString());
    }
}

public class CanChannelConfigTests
{
    [Fact]
    public void ValidateUniqueIndices_NamesEachRepeatedIndexOnce()
    {
        CanChannelConfig Make(uint index) => new() { Index = index, BaudRate = CanBaudRate.Baud250K };

        CanChannelConfig.ValidateUniqueIndices([Make(0), Make(1)], "configs");
        // Index 1 appears twice and index 2 three times; the message must name each repeated index
        // once, in order, with ParamName set to the given name.
        var ex = Assert.Throws<ArgumentException>(() => CanChannelConfig.ValidateUniqueIndices(
            [Make(0), Make(1), Make(1), Make(2), Make(2), Make(2)], "configs"));
        Assert.Equal("configs", ex.ParamName);
        Assert.StartsWith("通道索引重复: 1, 2", ex.Message);
    }

    [Fact]
    public void ChannelConstructor_RefusesReceiveBufferCapacityBelowOne()
    {
        // A receive buffer capacity of 0 is rejected when the channel is constructed.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TestChannel(TestChannel.Config0(capacity: 0)));
    }
}
