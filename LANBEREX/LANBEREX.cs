using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace BUDS2
{
	[DesignerGenerated]
	public class LANBEREX : Component
	{
		/// <summary>
		/// These fields are static, so every instance shares one device, channel and receive
		/// thread. The static Write uses whatever the last Open set up.
		/// </summary>
		private static IVciDevice mDevice;
		private static ICanControl mCanCtl;
		private static ICanChannel mCanChn;
		private static ICanMessageWriter mWriter;
		private static ICanMessageReader mReader;
		private static Thread rxThread;
		private static long mMustQuit;
		private static AutoResetEvent mRxEvent;
		private int mSocket;
		private uint mFilter;
		private uint mMask;
		private CanBitrate mBitRate;
		private bool mState;
		private uint mReceiver;
		private bool mInData;
		private CanMessage mMessage;

		public delegate void MsgCANEventHandler(CanMessage Message);

		public event MsgCANEventHandler MsgCAN;

		public LANBEREX()
		{
			mSocket = 0;
			mFilter = 0u;
			mMask = 0u;
			mBitRate = CanBitrate.Cia250KBit;
		}

		/// <summary>
		/// Takes the first listed device. Returns true on failure, not on success.
		/// </summary>
		private bool SelectDevice()
		{
			IVciDeviceManager vciDeviceManager = null;
			IVciDeviceList vciDeviceList = null;
			IEnumerator enumerator = null;
			try
			{
				vciDeviceManager = VciServer.GetDeviceManager();
				vciDeviceList = vciDeviceManager.GetDeviceList();
				enumerator = vciDeviceList.GetEnumerator();
				enumerator.MoveNext();
				mDevice = (IVciDevice)enumerator.Current;
			}
			catch (Exception)
			{
				return true;
			}
			finally
			{
				DisposeVciObject(vciDeviceManager);
				DisposeVciObject(vciDeviceList);
				DisposeVciObject(enumerator);
			}
			return false;
		}

		/// <summary>
		/// Returns true on failure, after releasing the VCI objects. A reader threshold of 1
		/// signals the receive event as soon as one frame is waiting.
		/// </summary>
		private bool InitSocket()
		{
			IBalObject balObject = null;
			try
			{
				balObject = mDevice.OpenBusAccessLayer();
				mCanChn = (ICanChannel)balObject.OpenSocket(checked((byte)mSocket), typeof(ICanChannel));
				mCanChn.Initialize(1024, 128, false);
				mReader = mCanChn.GetMessageReader();
				mReader.Threshold = 1;
				mRxEvent = new AutoResetEvent(false);
				mReader.AssignEvent(mRxEvent);
				mWriter = mCanChn.GetMessageWriter();
				mWriter.Threshold = 1;
				// The channel is activated before the line starts, so the info frame of the start
				// can be received.
				mCanChn.Activate();
				mCanCtl = (ICanControl)balObject.OpenSocket(checked((byte)mSocket), typeof(ICanControl));
				mCanCtl.InitLine(CanOperatingModes.Standard, mBitRate);
				mCanCtl.SetAccFilter(CanFilter.Std, mFilter, mMask);
				mCanCtl.StartLine();
			}
			catch (Exception)
			{
				FinalizeApp();
				return true;
			}
			finally
			{
				DisposeVciObject(balObject);
			}
			return false;
		}

		public static void Write(CanMessage CanMsg)
		{
			try
			{
				if (!mWriter.SendMessage(CanMsg))
				{
					Console.Write("\nerror");
				}
			}
			catch (Exception)
			{
				Console.Write("\nerror");
			}
		}

		public void ReceiveThreadFunc()
		{
			CanMessage canMsg = default(CanMessage);
			do
			{
				// The 20 ms wait bounds how long Close waits for the quit flag to be seen.
				if (mRxEvent.WaitOne(20, false) && mReader.ReadMessage(out canMsg))
				{
					CanMsgFrameType frameType = canMsg.FrameType;
					// Info and error frames are only printed. Error kind 5 is ignored.
					if (frameType != CanMsgFrameType.Data)
					{
						if (frameType == CanMsgFrameType.Info)
						{
							switch (canMsg[0])
							{
							case 1:
								Console.Write("\nCAN started...");
								break;
							case 2:
								Console.Write("\nCAN stopped...");
								break;
							case 3:
								Console.Write("\nCAN reseted...");
								break;
							}
						}
						else if (frameType == CanMsgFrameType.Error)
						{
							switch (canMsg[0])
							{
							case 1:
								Console.Write("\nstuff error...");
								break;
							case 2:
								Console.Write("\nform error...");
								break;
							case 3:
								Console.Write("\nacknowledgment error...");
								break;
							case 4:
								Console.Write("\nbit error...");
								break;
							case 5:
								break;
							case 6:
								Console.Write("\nCRC error...");
								break;
							case 7:
								Console.Write("\nother error...");
								break;
							}
						}
					}
					else if (!canMsg.RemoteTransmissionRequest && canMsg.Identifier == mReceiver)
					{
						// Only data frames with the Receiver identifier are kept, and a newer one
						// replaces a frame not yet taken.
						lock (this)
						{
							mMessage = canMsg;
							mInData = true;
						}
						Application.DoEvents();
						Thread.Sleep(20);
					}
				}
			}
			while (Interlocked.Read(ref mMustQuit) == 0L);
		}

		public void Open()
		{
			if (SelectDevice())
			{
				throw new ApplicationException("No Find Device");
			}
			if (InitSocket())
			{
				throw new ApplicationException("No Init Socket");
			}
			mState = true;
			// The flag is cleared before the thread starts, so an earlier Close does not end the
			// new thread at once.
			Interlocked.Exchange(ref mMustQuit, 0L);
			rxThread = new Thread(new ThreadStart(ReceiveThreadFunc));
			rxThread.Start();
		}

		public void Close()
		{
			mState = false;
			// The flag is set and the thread joined before disposing, so the thread no longer
			// reads from the objects being released.
			Interlocked.Exchange(ref mMustQuit, 1L);
			if (rxThread != null)
			{
				rxThread.Join();
			}
			FinalizeApp();
		}

		/// <summary>
		/// If StopLine throws, the line is left as it was and State stays false.
		/// </summary>
		public void Restart()
		{
			mState = false;
			try
			{
				mCanCtl.StopLine();
			}
			catch (Exception)
			{
				return;
			}
			mCanCtl.InitLine(CanOperatingModes.Standard, mBitRate);
			mCanCtl.SetAccFilter(CanFilter.Std, mFilter, mMask);
			mCanCtl.StartLine();
			mState = true;
		}

		private static void FinalizeApp()
		{
			DisposeVciObject(mReader);
			DisposeVciObject(mWriter);
			DisposeVciObject(mCanChn);
			DisposeVciObject(mCanCtl);
			DisposeVciObject(mDevice);
		}

		private static void DisposeVciObject(object obj)
		{
			IDisposable disposable = obj as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
				// This clears only the local parameter. The fields passed in keep their
				// references.
				obj = null;
			}
		}

		public int Socket
		{
			get
			{
				return mSocket;
			}
			set
			{
				mSocket = value;
			}
		}

		public uint Filter
		{
			get
			{
				return mFilter;
			}
			set
			{
				mFilter = value;
			}
		}

		public uint Mask
		{
			get
			{
				return mMask;
			}
			set
			{
				mMask = value;
			}
		}

		public CanBitrate BitRate
		{
			get
			{
				return mBitRate;
			}
			set
			{
				mBitRate = value;
			}
		}

		public bool State
		{
			get
			{
				return mState;
			}
		}

		public string Serial
		{
			get
			{
				string result;
				// A string id is returned as is. Any other id is taken as a Guid, and its first
				// nine bytes (indices 0 to 8) become characters.
				if (mDevice.UniqueHardwareId.GetType().ToString() == "System.String")
				{
					result = (string)mDevice.UniqueHardwareId;
				}
				else
				{
					result = "";
					object hardwareId = mDevice.UniqueHardwareId;
					byte[] bytes = ((hardwareId != null) ? ((Guid)hardwareId) : default(Guid)).ToByteArray();
					for (int i = 0; i <= 8; i++)
					{
						result = result + Strings.Chr(bytes[i]);
					}
				}
				return result;
			}
		}

		public uint Receiver
		{
			get
			{
				return mReceiver;
			}
			set
			{
				mReceiver = value;
			}
		}

		public bool InData
		{
			get
			{
				// Test and clear happen under the lock shared with the receive thread, so a frame
				// flagged in between stays flagged.
				lock (this)
				{
					bool result = mInData;
					mInData = false;
					return result;
				}
			}
		}

		/// <summary>
		/// Read without the lock. Take it right after InData returns true.
		/// </summary>
		public CanMessage Message
		{
			get
			{
				return mMessage;
			}
		}
	}
}
