/*
 * Runs a background loop that reads a serial byte stream one byte at a time and drives the SECS-I
 * block protocol on the shared connection. Each byte goes to `HandleByte`, which routes handshake
 * codes to a state machine in `HandleControlCode` and everything else to `readData`. `readData`
 * gathers a length-prefixed block, verifies its checksum, sends ACK or NAK, and passes completed
 * messages to the dispatcher, joining multi-block messages first. The connection state, timers and
 * `MessageSender` queues are shared with the sending side, so nearly every step is a
 * compare-and-set on the port state followed by a control byte or a timer change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Ralvelix.RenraTec;
using Serilog.Sinks.File;
using Serilog;
using Serilog.Core;
using BackgroundWorkers;
using Buffering;
using SecsDispatching;
using SecsFormatting;
using Secs;
using SecsSerialDriver;
using SecsTimers;

namespace SecsSession
{
    /// <summary>
    /// SECS-I接收服务类
    /// 负责监控端口和接收数据的服务线程
    /// </summary>
    internal class Secs1Receiver : BackgroundTaskBase
    {
        #region Private Fields

        /// <summary>
        /// 线程同步锁
        /// </summary>
        private readonly object _mutex = new object();

        /// <summary>
        /// 消息块集合
        /// </summary>
        private List<DataBuffer> _blocks = new List<DataBuffer>();

        /// <summary>
        /// 数据缓冲区
        /// </summary>
        private List<byte> _mBUFF = new List<byte>();

        /// <summary>
        /// 当前数据长度
        /// </summary>
        private int _curLen = 0;

        /// <summary>
        /// 服务名称
        /// </summary>
        private string _name;

        /// <summary>
        /// 所属端口
        /// </summary>
        private SecsSerialConnection _port = null;

        /// <summary>
        /// 消息发送器
        /// </summary>
        private MessageSender _sender;

        /// <summary>
        /// 事务分发器
        /// </summary>
        private TransactionDispatcher _dispatcher;
        
        /// <summary>
        /// 二进制读取器
        /// </summary>
        private BinaryReader _reader = null;
        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="name">服务名称</param>
        /// <param name="port">端口实例</param>
        /// <param name="sender">消息发送器</param>
        /// <param name="reader">二进制读取器</param>
        /// <param name="dispatcher">事务分发器</param>
        internal Secs1Receiver(string name, SecsSerialConnection port, MessageSender sender, BinaryReader reader, TransactionDispatcher dispatcher)
        {
            // The reader is the only byte source for `DoWork`, and every decision below reads or
            // changes state held by the port, the sender and the dispatcher passed in here.
            _name = name;
            _port = port;
            _sender = sender;
            _dispatcher = dispatcher;
            _reader = reader;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// 获取服务名称
        /// </summary>
        public override string Name
        {
            get { return _name; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// 清空接收缓冲区（只清空数据缓冲区）
        /// </summary>
        internal void ClearReceiveBuffer()
        {
            // The lock is taken both here and when `readData` appends, so a clear and an append
            // never run at the same moment. Partially assembled blocks are kept, so an interrupted
            // multi-block message can still be completed.
            lock (_mutex)
            {
                this._mBUFF.Clear();
                this._curLen = 0;
            }
        }

        /// <summary>
        /// 清空所有缓冲区（包括数据缓冲区和消息块集合）
        /// </summary>
        internal void ClearAllBuffers()
        {
            // Unlike `ClearReceiveBuffer`, this also drops earlier non-final blocks, which
            // discards any multi-block message in progress.
            lock (_mutex)
            {
                this._mBUFF.Clear();
                this._blocks.Clear();
                this._curLen = 0;
            }
        }

        /// <summary>
        /// 处理接收到的单个字节
        /// </summary>
        /// <param name="s">接收到的字节</param>
        internal void HandleByte(byte s)
        {
            // While a block is being received, ENQ/EOT/ACK/NAK values can also appear as length,
            // header, text or checksum bytes. They are treated as control codes only outside the
            // `Receiving` state; otherwise they go straight to `readData`.
            if (_port.GetConnectionState() != ConnectionState.Receiving)
            {
                if (s == (byte)ControlCode.EOT || s == (byte)ControlCode.ENQ || 
                    s == (byte)ControlCode.ACK || s == (byte)ControlCode.NAK)
                {
                    this.HandleControlCode((ControlCode)s);
                    return;
                }
            }
            readData(s);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 处理和分发接收到的控制字符
        /// </summary>
        /// <param name="s">接收到的控制字符</param>
        private void HandleControlCode(ControlCode s)
        {
            // The trailing placeholder reads "ignored" only for ACK and NAK and is empty for EOT
            // and ENQ.
            Logger.Warning("control signal : {Signal}[0x{HexValue:X2}] is {State}", 
                s, (int)s,
                s == ControlCode.ACK || s == ControlCode.NAK ? "ignored" : "");
           
            if (_port.GetConnectionState() == ConnectionState.Idle)
            {
                if (s == ControlCode.ENQ)
                {
                    // A return of 0 from `CompareAndSetState` is taken to mean the transition
                    // happened. Only then does this side answer ENQ with EOT and enter `Receiving`
                    // with an empty buffer, so the next byte is read as a length byte.
                    if (_port.CompareAndSetState(ConnectionState.Idle, ConnectionState.Connecting) == 0)
                    {
                        _port.SendEot();
                        _port.CompareAndSetState(ConnectionState.Connecting, ConnectionState.Receiving);
                        this.ClearReceiveBuffer();
                        return;
                    }
                    Logger.Debug("non connection state receive ENQ, ignored");
                    // Reaching this point means the state left `Idle` between the check and the
                    // swap, most likely because this side has begun its own ENQ. The contention is
                    // settled in `stopSending`.
                    this.stopSending();
                    return;
                }
                else if (s == ControlCode.EOT)
                {
                    Logger.Debug("STX delayed arrival in previously proceedings {Status}", 
                        _port.GetConnectionState());
                }
                else if (s == ControlCode.ACK)
                {
                    Logger.Debug("ACK receive at {Status}, ignored", _port.GetConnectionState());
                }
                else
                {
                    Logger.Debug("unexpected signal receive at {Status}, ignored", _port.GetConnectionState());
                }
            }
            else if (_port.GetConnectionState() == ConnectionState.Connecting)
            {
                if (s == ControlCode.EOT)
                {
                    // EOT is the peer's go-ahead for the ENQ this side sent. The block goes out,
                    // the state moves to `WaitAck`, and T2 is restarted to time the wait for ACK
                    // or NAK.
                    if (_port.CompareAndSetState(ConnectionState.Connecting, ConnectionState.Sending) == 0)
                    {
                        _port.StopTimer(TimerKind.T2);
                        _port.SendBlock();
                        _port.CompareAndSetState(ConnectionState.Sending, ConnectionState.WaitAck);
                        _port.StartTimer(TimerKind.T2);
                        return;
                    }
                    Logger.Debug("got EOT, but state already changed, ignored");
                }
                else if (s == ControlCode.ENQ)
                {
                    Logger.Debug("non connection state receive ENQ, ignored");
                    // Both sides sent ENQ at once. `stopSending` decides whether this side yields.
                    this.stopSending();
                }
                else if (s == ControlCode.ACK)
                {
                    Logger.Debug("ACK receive at {Status}, ignored", _port.GetConnectionState());
                }
                else
                {
                    Logger.Debug("unexpected signal receive at {Status}, ignored", _port.GetConnectionState());
                }
            }
            else if (_port.GetConnectionState() == ConnectionState.Sending)
            {
                if (s == ControlCode.ENQ)
                {
                    Logger.Debug("ENQ receive while sending at {Status}, ignored", _port.GetConnectionState());
                }
                else if (s == ControlCode.EOT)
                {
                    Logger.Debug("EOT receive while sending at {Status}, ignored", _port.GetConnectionState());
                }
                else if (s == ControlCode.ACK)
                {
                    Logger.Debug("ACK receive while sending at {Status}, ignored", _port.GetConnectionState());
                }
                else
                {
                    Logger.Debug("unexpected signal receive while sending at {Status}, ignored", _port.GetConnectionState());
                }
            }
            else if (_port.GetConnectionState() == ConnectionState.Receiving)
            {
                // Passes the byte on as data, because a control value met in `Receiving` is part
                // of the block.
                readData((byte)s);
            }
            else if (_port.GetConnectionState() == ConnectionState.WaitAck)
            {
                if (s == ControlCode.ACK)
                {
                    _port.StopTimer(TimerKind.T2);
                    // ACK for a non-final block: the next queued block becomes current, the state
                    // steps through `Idle` into `Connecting`, and a fresh ENQ starts the next
                    // handshake. The retry allowance is reset from the port parameters so every
                    // block gets the full count.
                    if (_sender.GetPendingBlocks().Count > 0)
                    {
                        _sender.SetCurrentBlock(_sender.GetPendingBlocks().Dequeue());
                        _port.CompareAndSetState(ConnectionState.WaitAck, ConnectionState.Idle);
                        _port.CompareAndSetState(ConnectionState.Idle, ConnectionState.Connecting);
                        _port.SendEnq();
                        _sender.SetRetryCount(_port.GetParameters().RetryCount);
                        Logger.Debug("got ACK, more blocks in session");
                    }
                    else
                    {
                        bool isPrimary = true;
                        // An even function number marks a reply and an odd one a primary message.
                        // For example, function 1 gives primary and function 2 gives reply. The
                        // dispatcher receives this flag together with the finished message.
                        if (_sender.GetCurrentMessage().Function % 2 == 0)
                        {
                            isPrimary = false;
                        }
                        _port.CompareAndSetState(ConnectionState.WaitAck, ConnectionState.Idle);
                        
                        _dispatcher.EnqueueSent(isPrimary, _sender.GetCurrentMessage());
                        _sender.SetCurrentMessage(null);
                    }
                }
                else if (s == ControlCode.NAK)
                {
                    _port.StopTimer(TimerKind.T2);
                    // Each NAK spends one retry and repeats the ENQ handshake for the same current
                    // block. When the count is already 0, the message is abandoned with an error
                    // event carrying its transaction.
                    if (_sender.GetRetryCount() > 0)
                    {
                        _port.CompareAndSetState(ConnectionState.WaitAck, ConnectionState.Connecting);
                        _port.SendEnq();
                        _sender.SetRetryCount(_sender.GetRetryCount() - 1);
                        Logger.Debug("got NAK, send data again...");
                    }
                    else
                    {
                        _port.CompareAndSetState(ConnectionState.WaitAck, ConnectionState.Idle);
                        Logger.Debug("received NAK, but no more data for sending");
                        _dispatcher.EnqueueEvent(SECSEventType.Error, _sender.GetCurrentMessage().Transaction, SECSErrors.RcvdNAK);
                        _sender.SetCurrentMessage(null);
                    }
                }
            }
        }

        /// <summary>
        /// 处理数据阶段的数据读取
        /// </summary>
        /// <param name="s">接收到的字节</param>
        private void readData(byte s)
        {
            // The block layout is one length byte, then length bytes of header and text, then a
            // two-byte checksum. `_curLen` is 0 until the first byte of a block arrives, and that
            // byte is read as the length.
            if (_port.GetConnectionState() == ConnectionState.Receiving)
            {
                lock (_mutex)
                {
                    this._mBUFF.Add(s);
                }
                if (_curLen == 0)
                {
                    // The length must cover at least the 10-byte header, and 254 is the largest
                    // value accepted. Lengths outside this range reject the block at once, and the
                    // state moves to `WaitAck`, where `readData` only logs later bytes and
                    // restarts T1.
                    _curLen = this._mBUFF[0];
                    _port.StopTimer(TimerKind.T2);
                    if (_curLen < 10 || _curLen > 254)
                    {
                        Logger.Debug("Message size[{Size}] is out of range, reject", _curLen);
                        ClearReceiveBuffer();
                        _port.CompareAndSetState(ConnectionState.Receiving, ConnectionState.WaitAck);
                        _port.StartTimer(TimerKind.T1);
                        return;
                    }
                }
                else
                {
                    // Every later byte of the block stops T1 here. T1 is started again at the end
                    // of the method if the block is still incomplete, so it measures the gap
                    // between bytes.
                    _port.StopTimer(TimerKind.T1);
                }
                byte[] data = this._mBUFF.ToArray();

                //if data enough, note -3 means lengthbyte + checksumbyte
                if (_curLen == this._mBUFF.Count - 3)
                {
                    // Bytes 1 to 10 are the header, the last two bytes are the checksum, and the
                    // 13 bytes these remove together with the length byte leave the text. For
                    // example, length 14 gives a 17-byte buffer and a 4-byte text, while length 10
                    // gives an empty text.
                    byte[] bMessageHeader = new byte[10];
                    Array.Copy(data, 1, bMessageHeader, 0, 10);

                    byte[] checksumBytes = new byte[2];
                    Array.Copy(data, (data.Length - 2), checksumBytes, 0, 2);

                    byte[] bMessageTxt = new byte[data.Length - 13];
                    Array.Copy(data, bMessageHeader.Length + 1, bMessageTxt, 0, bMessageTxt.Length);
                    Logger.Information("got a MSG: [{Header}], text: [{Text}], Message checksum [{Checksum}]",
                        SecsFormatter.FormatBinary(bMessageHeader),
                        SecsFormatter.FormatBinary(bMessageTxt),
                        SecsFormatter.FormatBinary(checksumBytes));

                    #region check available
                    // compute checksum
                    int receivedChecksum = checksumBytes[0] << 8 | checksumBytes[1];

                    // Bit 7 of header byte 4 marks the final block of a message.
                    int endBit = bMessageHeader[4] & 0x80; // remember end bit(if last block, 1)

                    // The sum covers the header and text, from index 1 up to just before the
                    // checksum. The `int` cannot overflow: at most 254 bytes of 255 give 64770,
                    // which still fits in the 16-bit big-endian value it is compared with.
                    int sum = 0;
                    for (int i = 1; i < this._mBUFF.Count - 2; i++)
                    {
                        sum += _mBUFF[i];
                    }

                    // discard text if check sum error
                    if (receivedChecksum != sum)
                    {
                        // On a checksum error the state returns to `Idle` before NAK goes out. The
                        // buffer is not cleared here; it is cleared when the next ENQ is accepted
                        // in `HandleControlCode`.
                        _port.CompareAndSetState(_port.GetConnectionState(), ConnectionState.Idle);
                        _port.SendNak();
                        Logger.Debug("message checksum error, reject");
                        return;
                    }
                    #endregion

                    #region put to SECS1Message and send out.

                    // When earlier blocks exist, this block arrived within the inter-block wait,
                    // so T4 is stopped.
                    if (_blocks.Count > 0)
                    {
                        _port.StopTimer(TimerKind.T4);
                    }
                    // The state returns to Idle before ACK goes out, so the sender's ENQ for its
                    // next block passes the Idle check in HandleControlCode.
                    _port.CompareAndSetState(_port.GetConnectionState(), ConnectionState.Idle);
                    _port.SendAck();

                    // A non-final block is stored whole, and T4 starts to time the gap until the
                    // next block. The method returns without decoding, and the sender's next ENQ
                    // restarts the handshake.
                    if (endBit == 0) //0 means more blocks follow, 80 means last block
                    {
                        DataBuffer block = new DataBuffer();
                        block.SetHeader(bMessageHeader);
                        block.DataItem = bMessageTxt;
                        block.SetChecksum(checksumBytes);
                        _blocks.Add(block);
                        Logger.Debug("put block to chunklist, header first");
                        _port.StartTimer(TimerKind.T4);
                        return;
                    }

                    SECSMessage m;
                    SECSItem item;

                    //no reassembling over chunks
                    if (_blocks.Count == 0)
                    {
                        Logger.Debug("message reassemble not required");
                        // Single-block message: the header and text of this one block are decoded
                        // directly. The root item is assigned only when decoding returns an item,
                        // so a header-only message reaches the dispatcher with `Root` left as
                        // decoded.
                        m = SecsDecoder.DecodeHeader(bMessageHeader);
                        item = SecsDecoder.DecodeItem(bMessageTxt);
                        if (item != null)
                            m.Root = item;
                        _dispatcher.HandleIncomingMessage(m);
                        return;
                    }

                    // reassembling over chunks
                    Logger.Debug("reassemble message over chunk");
                    // For a multi-block message, the header is taken from the final block. The
                    // text bodies are joined in arrival order, earlier blocks first and then the
                    // final one. The block list is emptied before decoding, so the next message
                    // starts fresh.
                    m = SecsDecoder.DecodeHeader(bMessageHeader);
                    List<byte> list = new List<byte>();
                    for (int j = 0; j < _blocks.Count; j++)
                    {
                        list.AddRange(_blocks[j].DataItem.ToArray());
                    }
                    _blocks.Clear();
                    list.AddRange(bMessageTxt);
                    item = SecsDecoder.DecodeItem(list.ToArray());
                    if (item != null)
                        m.Root = item;
                    _dispatcher.HandleIncomingMessage(m);
                    return;
                    #endregion
                }
                // The block is still incomplete, so T1 is restarted for the next byte.
                _port.StartTimer(TimerKind.T1);
                return;
            }
            
            // Bytes that arrive while waiting for ACK, including the rest of a rejected block, are
            // only logged. Restarting T1 each time keeps the wait going as long as bytes keep
            // coming.
            if (_port.GetConnectionState() == ConnectionState.WaitAck)
            {
                _port.StopTimer(TimerKind.T1);
                Logger.Warning("read {Status} data, but not DataMessage", s);
                _port.StartTimer(TimerKind.T1);
                return;
            }
            
            Logger.Warning("at {Status}, got unexpected signal[{Signal}]", _port.GetConnectionState(), s);
        }

        /// <summary>
        /// 停止发送ENQ信号
        /// </summary>
        private void stopSending()
        {
            if (_port.GetConnectionState() == ConnectionState.Connecting)
            {
                // An equipment-side port never yields during contention. It keeps its own ENQ
                // pending, and the host's ENQ is ignored.
                if (_port.GetParameters().MasterSlave == eSECS1_MS.EQP)
                {
                    Logger.Debug("Equipment don't yield");
                    return;
                }
                _port.StopTimer(TimerKind.T2);

                // The port steps through `WaitAck` and back to `Connecting` before answering with
                // EOT. It then enters `Receiving` with a cleared buffer, so its own send waits
                // while the peer's block is read.
                _port.CompareAndSetState(ConnectionState.Connecting, ConnectionState.WaitAck);
                _port.CompareAndSetState(ConnectionState.WaitAck, ConnectionState.Connecting);

                _port.SendEot();
                _port.CompareAndSetState(ConnectionState.Connecting, ConnectionState.Receiving);
                Logger.Debug("stop SendENQ, ESTABLISHED");
                this.ClearReceiveBuffer();
                return;
            }
            Logger.Debug("got blocked signal when {Status}", _port.GetConnectionState());
        }

        #endregion

        #region Thread Loop

        /// <summary>
        /// 服务线程的主循环
        /// 持续读取和处理端口数据
        /// </summary>
        protected override void DoWork()
        {
            // Exceptions are logged and the loop keeps running until `IsRunning` turns false. On
            // end of stream it pauses 10 ms before polling again, so an empty stream does not spin
            // the thread.
            while (IsRunning)
            {
                try
                {
                    byte b = _reader.ReadByte();
                    HandleByte(b);
                }
                catch (EndOfStreamException)
                {
                    Thread.Sleep(10);
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, "I/O error at {Status}", _port.GetConnectionState());
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.Error(ex, "Object disposed error at {Status}", _port.GetConnectionState());
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unexpected error at {Status}", _port.GetConnectionState()); 
                }
                
            }
        }

        #endregion
    }
}
