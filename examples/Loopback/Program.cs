/*
 * Starts a loopback channel, sends four frames (standard, extended, CAN FD and remote), reads the
 * same number back through ReadAllAsync, prints each frame and the channel counters, then closes
 * the channel.
 */
using CanLink.Core;

using Loopback;

var config = new CanChannelConfig
{
    Index = 0,
    BaudRate = CanBaudRate.Baud500K,
};
var channel = new LoopbackChannel(config);
await channel.StartAsync();

CanFrame[] sent =
[
    CanFrame.Create(0x123, [0x01, 0x02]),
    CanFrame.Create(0x1ABCDE, [0xAA, 0xBB, 0xCC], isExtended: true),
    CanFrame.CreateCanFd(0x321, [.. Enumerable.Range(0, 12).Select(i => (byte)i)]),
    CanFrame.CreateRemote(0x456, 8),
];
foreach (CanFrame frame in sent)
{
    // Completes once the frame has been handed to the driver, here the in-memory bus.
    await channel.SendAsync(frame);
}

int read = 0;
await foreach (CanFrame frame in channel.ReadAllAsync())
{
    Console.WriteLine(frame);
    // The loop ends itself once as many frames have been read as were sent, here four.
    if (++read == sent.Length)
    {
        break;
    }
}

Console.WriteLine($"ReceivedFrames={channel.ReceivedFrames} DroppedFrames={channel.DroppedFrames}");
await channel.CloseAsync();
