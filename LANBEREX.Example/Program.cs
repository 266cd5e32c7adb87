/*
 * Example use of LANBEREX: it writes once before any channel is open, then opens the adapter and
 * filters for identifier 0x123. It sends a two-byte frame and polls until that frame comes back,
 * prints it with the adapter's serial, and finally restarts and closes the adapter.
 */
using System;
using System.Threading;
using Ixxat.Vci3.Bal.Can;

namespace BUDS2
{
    static class Program
    {
        static void Main()
        {
            CanMessage frame = new CanMessage { Identifier = 0x123, DataLength = 2 };
            frame[0] = 0xCA;
            frame[1] = 0xFE;
            // With no channel open yet, this write only prints an error, as the tests check; the
            // same frame is sent again once the channel is open.
            LANBEREX.Write(frame);

            LANBEREX can = new LANBEREX();
            can.Open();
            can.Receiver = 0x123;
            LANBEREX.Write(frame);
            // InData turns true once a frame that passes the receiver filter for 0x123 has
            // arrived, and reading Message clears it again.
            while (!can.InData)
            {
                Thread.Sleep(10);
            }
            CanMessage received = can.Message;
            Console.Write("\nreceived {0:X3}: {1:X2} {2:X2}", received.Identifier, received[0], received[1]);
            Console.Write("\nserial " + can.Serial);
            can.Restart();
            // Let the receive thread print the info frames of the restart
            Thread.Sleep(1000);
            can.Close();
            Console.WriteLine("\nstate " + can.State);
        }
    }
}
