/*
 * Sends one XML request over a named pipe to a collaboration process and waits for the XML reply
 * that carries the same id. Subclasses put the request object in Value in their constructors.
 * Execute stamps it as a request with a new CommandId, connects to the pipe chosen by PipeTarget,
 * and writes it serialized as UTF-16. A read callback pushes incoming text into a queue and
 * signals an event, and Execute drains that queue until the matching reply appears in
 * CommandResponse. The outcome is an HttpStatusCode: OK, RequestTimeout or InternalServerError.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Ixtevik.DTV_X.Collaboration;
using System.Diagnostics;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    /// <summary>
    /// コマンド文字列を表す抽象クラスです。
    /// </summary>
    abstract class Command
    {
        public static readonly string CATEGORY = "[SSS][Command]";
        /// <summary>
        /// These are base names for the two pipes; PipeName appends the session id only to the app
        /// pipe.
        /// </summary>
        public static readonly string APP_COLLABORATION_PIPE_NAME = "\\\\.\\pipe\\STVXAppCollaborationPipe";
        public static readonly string SERVICE_COLLABORATION_PIPE_NAME = "\\\\.\\pipe\\STVXServiceCollaborationPipe";

        /// <summary>
        /// コマンドが実行された時に呼ばれます。このメソッドは仮想メソッドであるため、コマンド固有の処理は独立したメソッドで行います。
        /// </summary>
        /// <returns>HTTPステータスコード。ステータスコードの取り得る範囲は<see cref="HttpStatusCode"/>で提供されます</returns>
        abstract public HttpStatusCode Execute();
    }

    /// <summary>
    /// <see cref="Command"/>にジェネリック型を適用したクラスです。
    /// </summary>
    /// <typeparam name="T">コマンドの戻り値の型</typeparam>
    abstract class Command<T> : Command
    {
        /// <summary>
        /// 値を取得・設定します。
        /// </summary>
        public T Value
        {
            get;
            set;
        }

        /// <summary>
        /// コマンドの送信先プロセスを返却します。
        /// </summary>
        public PipeTargetType PipeTarget
        {
            // Defaults to CollaborationApp, the enum's zero value; of the commands shown, only
            // CommandGetChannelInfoList switches to CollaborationService.
            get;
            set;
        }

        /// <summary>
        /// パイプ名を取得する
        /// </summary>
        public string PipeName
        {
            get
            {
                if (PipeTargetType.CollaborationApp == PipeTarget)
                {
                    var currentProcess = Process.GetCurrentProcess();
                    // Gives one app pipe per Windows session, e.g.
                    // \\.\pipe\STVXAppCollaborationPipe_1 for session 1.
                    return $"{Command.APP_COLLABORATION_PIPE_NAME}_{currentProcess.SessionId}";
                }
                else
                {
                    return $"{Command.SERVICE_COLLABORATION_PIPE_NAME}";
                }
            }
        }
    }

    /// <summary>
    /// Xmlを伴う通信を行うクラスです。
    /// </summary>
    class XmlCommand<T> : Command<T> where T : XML.Base
    {
        // コマンドの応答値
        public T CommandResponse;

        /// <summary>
        /// Used twice per Execute: as the total budget for connecting, and as the limit for each
        /// single wait for incoming data. Subclasses may raise it in their constructors.
        /// </summary>
        protected double mCommandTimeoutSec = 30.0;

        /// <summary>
        /// Termで受信した内容を解析する処理を定義したコールバックメソッド
        /// </summary>
        private void ReadProc(ref IntPtr data, ref uint length, int targetID, ref IntPtr param)
        {
            byte[] byteArray = new byte[length];
            Marshal.Copy(data, byteArray, 0, (int)length);    // IntPtrからByte配列へコピー

            Marshal.FreeHGlobal(data);
        }

        /// <summary>
        /// Collaborationに対してコマンドを実行します。
        /// </summary>
        override public HttpStatusCode Execute()
        {
            var commandTimeout = TimeSpan.FromSeconds(mCommandTimeoutSec);

            // Value must already be set, as every subclass constructor here does; Execute writes
            // Type and CommandId into that same object, so a command that is run again gets a new
            // id.
            T xmlRequest = Value;
            xmlRequest.Type = XML.Base.Type_Request;
            xmlRequest.CommandId = XML.Base.GenerateCommandId();

            using (var pipeClient = new DualNamedPipeClientManaged())
            {
                using (var handle = new ManualResetEvent(false))
                {
                    var texts = new ConcurrentQueue<string>();
                    IntPtr callbackParam = IntPtr.Zero;

                    // 受信したデータを文字列にしてキューに積む
                    ReadCallback callback = (ref IntPtr data, ref uint length, int targetID, ref IntPtr param) =>
                    {
                        // Copies the received buffer, frees it with FreeHGlobal, decodes it as
                        // UTF-16, queues it and wakes Execute; any exception is swallowed, so a
                        // bad buffer simply yields no message.
                        try
                        {
                            byte[] byteArray = new byte[length];
                            Marshal.Copy(data, byteArray, 0, (int)length);    // IntPtrからByte配列へコピー
                            Marshal.FreeHGlobal(data);

                            string text = Encoding.Unicode.GetString(byteArray);
                            texts.Enqueue(text);
                            handle.Set();
                        }
                        catch (Exception)
                        {
                        }
                    };

                    // A nonzero result means the callback could not be registered, and the request
                    // is never sent.
                    if (pipeClient.SetReadCallback(callback, ref callbackParam) != 0)
                    {
                        return HttpStatusCode.InternalServerError;
                    }

                    Stopwatch stopwatch = Stopwatch.StartNew();
                    TimeSpan interval = TimeSpan.FromMilliseconds(100);
                    // Retries Create every 100 ms until it returns 0; with the default 30-second
                    // budget that is about 300 attempts before RequestTimeout.
                    while (true)
                    {
                        if (0 == pipeClient.Create(PipeName, 3221225472U, 3U, IntPtr.Zero, 3U, 1073741952U, IntPtr.Zero))
                        {
                            break;
                        }
                        if (commandTimeout < stopwatch.Elapsed)
                        {
                            return HttpStatusCode.RequestTimeout;
                        }
                        System.Threading.Thread.Sleep(interval);
                    }

                    byte[] writeBytes = new byte[0];
                    using (var stringWriter = new StringWriterUtf8())
                    {
                        var ns = new XmlSerializerNamespaces();
                        // An empty prefix mapping keeps XmlSerializer from adding the xsi and xsd
                        // namespace declarations to the root element.
                        ns.Add("", "");
                        var serializer = new XmlSerializer(typeof(T));
                        serializer.Serialize(stringWriter, xmlRequest, ns);
                        string text = stringWriter.ToString();
                        // The bytes are UTF-16, the same encoding the callback uses to decode
                        // incoming data.
                        writeBytes = System.Text.Encoding.Unicode.GetBytes(text);
                    }

                    if (pipeClient.Write(writeBytes, (uint)writeBytes.Length) != 0)
                    {
                        return HttpStatusCode.InternalServerError;
                    }

                    while (true)
                    {
                        // Each wait gets the full timeout afresh, so the loop ends only when a
                        // matching reply arrives or no data at all comes in for one timeout span.
                        if (!handle.WaitOne(commandTimeout))
                        {
                            return HttpStatusCode.RequestTimeout;
                        }
                        // The reset comes before draining, so data queued during the drain sets
                        // the event again and its wakeup is kept; resetting after draining could
                        // erase that signal and stall until timeout.
                        handle.Reset();


                        string text_read;
                        while (texts.TryDequeue(out text_read))
                        {
                            if (string.IsNullOrEmpty(text_read))
                            {
                                continue;
                            }

                            using (var stringReader = new StringReader(text_read))
                            {
                                var xmlResponseSerializer = new XmlSerializer(typeof(T));
                                T xmlResponse;
                                try
                                {
                                    // Text that is not a T document makes Deserialize throw
                                    // InvalidOperationException, and that message is skipped.
                                    xmlResponse = xmlResponseSerializer.Deserialize(stringReader) as T;
                                }
                                catch (InvalidOperationException)
                                {
                                    continue; // ignore invalid xml string
                                }

                                // Only replies of type "response" that carry this request's
                                // CommandId count; echoes, other commands' replies and peer
                                // requests are dropped.
                                if (xmlResponse == null || xmlResponse.Type != XML.Base.Type_Response)
                                {
                                    continue;
                                }
                                if (xmlResponse.CommandId != xmlRequest.CommandId)
                                {
                                    continue; // とりあえず無視
                                }

                                // Stored before returning, so the caller reads the parsed reply
                                // from CommandResponse after an OK status.
                                CommandResponse = xmlResponse;

                                if (xmlResponse == null)
                                {
                                    return HttpStatusCode.InternalServerError;
                                }
                                return HttpStatusCode.OK;
                            }
                        }
                    }
                }
            }
        }
    }
}
