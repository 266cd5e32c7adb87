/*
 * Tests LANBEREX against the simulated Ixxat adapter, which hands back sent frames that pass its
 * filter and reports line start and stop as info frames. Output swaps Console.Out for a buffer
 * around an action and keeps polling that buffer, because the lines it checks may be printed from
 * another thread after the action returns. The longest test takes one adapter through open,
 * filter, receive, restart, close and reopen in that order, since each step relies on the state
 * the step before left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ixxat.Vci3.Bal.Can;
using Xunit;

namespace BUDS2
{
    // LANBEREX keeps its adapter in static fields, so the tests open it one at a time
    public class LanberexTests
    {
        /// <summary>
        /// Polls every 20 ms until the predicate accepts the text so far or 10 seconds pass, then
        /// returns the text either way, so a timeout shows up as a failed assertion on the result
        /// rather than as an exception; the finally puts the real console back even when the action
        /// throws.
        /// </summary>
        static string Output(Action action, Func<string, bool> until)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
                Stopwatch clock = Stopwatch.StartNew();
                while (!until(output.ToString()) && clock.Elapsed.TotalSeconds < 10)
                {
                    Thread.Sleep(20);
                }
                return output.ToString();
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        static CanMessage Frame(uint identifier, byte data)
        {
            CanMessage frame = new CanMessage { Identifier = identifier, DataLength = 1 };
            frame[0] = data;
            return frame;
        }

        [Fact]
        public void WriteWithoutAnOpenChannelPrintsError()
        {
            // The predicate accepts at once, so the result holds only what Write printed before
            // returning.
            Assert.Equal("\nerror", Output(() => LANBEREX.Write(Frame(0x123, 1)), output => true));
        }

        static void AwaitFrame(LANBEREX can)
        {
            // Fails the test after 10 seconds without a frame instead of waiting forever.
            Stopwatch clock = Stopwatch.StartNew();
            while (!can.InData)
            {
                Assert.True(clock.Elapsed.TotalSeconds < 10, "no frame received");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void OpenFailsOnASocketTheAdapterLacks()
        {
            // The simulated adapter has a line on port 0 only, so opening socket 1 must throw and
            // leave State false.
            LANBEREX can = new LANBEREX { Socket = 1 };
            Assert.Throws<ApplicationException>(can.Open);
            Assert.False(can.State);
        }

        [Fact]
        public void OpenReceiveRestartCloseAndOpenAgain()
        {
            LANBEREX can = new LANBEREX();
            Assert.Contains("CAN started...", Output(can.Open, output => output.Contains("CAN started...")));
            Assert.True(can.State);
            Assert.Equal("HW0000001", can.Serial);

            can.Receiver = 0x123;
            // 0x321 does not pass the filter for receiver 0x123, so after 200 ms nothing may have
            // arrived, while the 0x123 frame that follows must arrive.
            LANBEREX.Write(Frame(0x321, 1));
            Thread.Sleep(200);
            Assert.False(can.InData);
            LANBEREX.Write(Frame(0x123, 2));
            AwaitFrame(can);
            Assert.Equal(0x123u, can.Message.Identifier);
            Assert.Equal(2, can.Message[0]);
            // Reading Message takes the frame, so InData drops back to false.
            Assert.False(can.InData);

            // The simulated line queues its stop info frame before its start frame, so Restart
            // must print the two messages in that order.
            string restart = Output(can.Restart, output => output.Contains("CAN started..."));
            Assert.Contains("CAN stopped...\nCAN started...", restart);
            Assert.True(can.State);

            can.Close();
            Assert.False(can.State);

            // Opening again after Close must give a working channel that receives the next frame.
            can.Open();
            LANBEREX.Write(Frame(0x123, 3));
            AwaitFrame(can);
            Assert.Equal(3, can.Message[0]);
            can.Close();
        }
    }
}
