// Stand-in for the Ixxat VCI3 .NET API, which drives a CAN adapter that this machine lacks: just
// the members that LANBEREX and its example call. It simulates one adapter with one CAN line that
// hears itself: a frame sent on a started line that passes the acceptance filter comes back to the
// channel's reader, and starting or stopping the line queues an info frame (first data byte 1 or 2).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;

namespace Ixxat.Vci3
{
    public static class VciServer
    {
        public static IVciDeviceManager GetDeviceManager()
        {
            return new DeviceManager();
        }
    }

    public interface IVciDeviceManager : IDisposable
    {
        IVciDeviceList GetDeviceList();
    }

    public interface IVciDeviceList : IEnumerable, IDisposable
    {
    }

    public interface IVciDevice : IDisposable
    {
        object UniqueHardwareId { get; }

        IBalObject OpenBusAccessLayer();
    }

    class DeviceManager : IVciDeviceManager, IVciDeviceList
    {
        public IVciDeviceList GetDeviceList()
        {
            return this;
        }

        public IEnumerator GetEnumerator()
        {
            return new IVciDevice[] { new Device() }.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    class Device : IVciDevice, IBalObject
    {
        private readonly Line line = new Line();

        // The adapter's serial, in the leading bytes of its hardware id
        public object UniqueHardwareId
        {
            get { return new Guid(Encoding.ASCII.GetBytes("HW0000001\0\0\0\0\0\0\0")); }
        }

        public IBalObject OpenBusAccessLayer()
        {
            return this;
        }

        // The adapter's one CAN line is on port 0
        public object OpenSocket(byte portNo, Type socketType)
        {
            if (portNo != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(portNo));
            }
            return new CanSocket(line);
        }

        public void Dispose()
        {
        }
    }
}

namespace Ixxat.Vci3.Bal
{
    public interface IBalObject : IDisposable
    {
        object OpenSocket(byte portNo, Type socketType);
    }
}

namespace Ixxat.Vci3.Bal.Can
{
    public enum CanBitrate
    {
        Cia250KBit
    }

    public enum CanOperatingModes
    {
        Standard
    }

    public enum CanFilter
    {
        Std
    }

    public enum CanMsgFrameType
    {
        Data,
        Info,
        Error
    }

    public struct CanMessage
    {
        private ulong data;

        public uint Identifier { get; set; }

        public CanMsgFrameType FrameType { get; set; }

        public bool RemoteTransmissionRequest { get; set; }

        public byte DataLength { get; set; }

        public byte this[int index]
        {
            get { return (byte)(data >> (8 * index)); }
            set { data = data & ~(0xFFUL << (8 * index)) | (ulong)value << (8 * index); }
        }
    }

    public interface ICanChannel : IDisposable
    {
        void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive);

        void Activate();

        ICanMessageReader GetMessageReader();

        ICanMessageWriter GetMessageWriter();
    }

    public interface ICanControl : IDisposable
    {
        void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate);

        void SetAccFilter(CanFilter select, uint code, uint mask);

        void StartLine();

        void StopLine();
    }

    public interface ICanMessageReader : IDisposable
    {
        ushort Threshold { get; set; }

        void AssignEvent(AutoResetEvent evt);

        bool ReadMessage(out CanMessage message);
    }

    public interface ICanMessageWriter : IDisposable
    {
        ushort Threshold { get; set; }

        bool SendMessage(CanMessage message);
    }

    // The adapter's CAN line: its state, its acceptance filter and the frames its channel has received
    class Line
    {
        public readonly Queue<CanMessage> Received = new Queue<CanMessage>();
        public int ReceiveFifoSize;
        public bool Active;
        public bool Started;
        public uint Code;
        public uint Mask;
        public ushort Threshold = 1;
        public AutoResetEvent Event;

        public void Receive(CanMessage message)
        {
            lock (this)
            {
                if (!Active || Received.Count >= ReceiveFifoSize)
                {
                    return;
                }
                Received.Enqueue(message);
                Signal();
            }
        }

        // The reader's event is signalled while the channel holds at least Threshold frames
        public void Signal()
        {
            if (Received.Count >= Threshold && Event != null)
            {
                Event.Set();
            }
        }

        public void Info(byte kind)
        {
            CanMessage message = new CanMessage { FrameType = CanMsgFrameType.Info, DataLength = 1 };
            message[0] = kind;
            Receive(message);
        }
    }

    // One socket of the line, opened as channel or control; the channel is its own reader and writer
    class CanSocket : ICanChannel, ICanControl, ICanMessageReader, ICanMessageWriter
    {
        private readonly Line line;
        private bool disposed;

        public CanSocket(Line line)
        {
            this.line = line;
        }

        public ushort Threshold
        {
            get { return line.Threshold; }
            set { line.Threshold = value; }
        }

        /// <summary>
        /// Only the receive FIFO size is kept, and the transmit FIFO size and the exclusive flag
        /// are ignored here, whereas the VCI3 channel sizes its transmit FIFO with the one and
        /// opens the channel exclusively or shared according to the other.
        /// </summary>
        public void Initialize(ushort receiveFifoSize, ushort transmitFifoSize, bool exclusive)
        {
            line.ReceiveFifoSize = receiveFifoSize;
        }

        public void Activate()
        {
            line.Active = true;
        }

        public ICanMessageReader GetMessageReader()
        {
            return this;
        }

        public ICanMessageWriter GetMessageWriter()
        {
            return this;
        }

        /// <summary>
        /// Mode and bitrate are ignored here and the line is only marked stopped, whereas the VCI3
        /// control sets up the CAN controller with them.
        /// </summary>
        public void InitLine(CanOperatingModes operatingMode, CanBitrate bitrate)
        {
            line.Started = false;
        }

        public void SetAccFilter(CanFilter select, uint code, uint mask)
        {
            line.Code = code;
            line.Mask = mask;
        }

        public void StartLine()
        {
            line.Started = true;
            line.Info(1);
        }

        public void StopLine()
        {
            line.Started = false;
            line.Info(2);
        }

        public void AssignEvent(AutoResetEvent evt)
        {
            line.Event = evt;
        }

        public bool ReadMessage(out CanMessage message)
        {
            lock (line)
            {
                if (line.Received.Count == 0)
                {
                    message = default(CanMessage);
                    return false;
                }
                message = line.Received.Dequeue();
                line.Signal();
                return true;
            }
        }

        public bool SendMessage(CanMessage message)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(CanSocket));
            }
            if (!line.Started)
            {
                return false;
            }
            if ((message.Identifier & line.Mask) == (line.Code & line.Mask))
            {
                line.Receive(message);
            }
            return true;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
