/*
 * Sends one command to a node over HTTP. The constructor fixes the node, the command and the
 * timeouts. BuildRequestObject then turns the node's preferred route and the target type into a
 * URL, credentials and proxy settings on a fresh HttpWebRequest. HttpGetRequest or HttpPostRequest
 * send it, read the body into rawResultString and parse its leading two-digit code into resultCode
 * and resultString. Every network wait polls in short slices, so CancelRequest or the remaining
 * timeout can abort it. AfterRequest then dispatches on the code to virtual hooks that derived
 * classes override; asynchronous commands keep an id that GetAsyncResult later polls.
 */
using SX_Appliance;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace TelleVex
{
    /// <summary> GARRIMEX-RPC通信を行う処理をまとめる基底クラス </summary>
    public class MiraRiaRequest
    {
        #region フィールド
        /// <summary> リトライなどで別経路にした時に、名前解決が変わらない問題を回避するために
        /// 通信先の文字列を保持するフィールド (変更検知用)</summary>
        protected string targetHostname;
        /// <summary>
        /// Holds the command enum's name. It becomes the C query value in every URL and the text
        /// returned by ToString.
        /// </summary>
        protected string CommandName;

        public NodeInfo Node;
        protected MiraRiaCommand commandId;

        /// <summary>
        /// Id the node returns along with AcceptAsyncCmd, parsed as hex from the second reply line.
        /// Zero means there is no id, and BuildGetAsyncRequestObject then refuses to build.
        /// </summary>
        protected uint AsyncId;
        /// <summary>
        /// None doubles as "no result yet"; ReleaseResult only clears the results when the code is
        /// something else.
        /// </summary>
        protected MiraRiaResultCode resultCode;
        protected string rawResultString;
        /// <summary>
        /// Request for the current exchange. It is rebuilt before each call and dropped by
        /// ReleaseResult, and both Http methods return None without sending when it is null.
        /// </summary>
        protected HttpWebRequest WebReq;
        /// <summary>
        /// Chosen in BuildRequestObject: from the routing parent node for Normal targets and from
        /// the node itself otherwise. It is reused unchanged by the async-result request.
        /// </summary>
        protected string AuthPassword;
        protected string resultString;
        protected string RequestUrl;

        /// <summary>
        /// Starts as Normal. BuildRequestObject re-derives Normal or Self from the route on every
        /// build, while Xall, Xrtp and Multiple are set only by the SetXxxTarget methods and then
        /// stay fixed.
        /// </summary>
        protected TargetType targetType;
        /// <summary> コールバック関数が不要な場合 (null指定では内部的にエラーになる) のための何もしないコールバック先</summary>
        protected static AsyncCallback NullAsyncCallback = new AsyncCallback(nullAsyncCallbackFunc);

        /// <summary> キャンセル要求を受けたかどうかを示すフラグ</summary>
        protected bool CancelPending;

        // targetTypeがMultipleの時に使用する宛先一覧と、その結果一覧。
        public List<MacAddress> MTargets;
        /// <summary>
        /// Rebuilt by ParseMultipleResult each time a reply carries the MultipleResult code; it
        /// stays unset until then.
        /// </summary>
        public List<MiraRiaResultSet> MResults;


        // 通信パラメータ
        protected int requestTimeout;
        /// <summary>
        /// Both values are in milliseconds. requestTimeout bounds obtaining the request stream and
        /// the response, and rwTimeout bounds waiting on the body write or the body reads.
        /// </summary>
        protected int rwTimeout;

        // デフォルト通信パラメータ
        #region DefaultTimeout

        protected static int RequestTimeoutDefault = 60000;
        /// <summary>
        /// Defaults of 60 s and 180 s in milliseconds. SetDefaultTimeout changes them only for
        /// instances that call UseDefaultTimeout afterwards, which every constructor does.
        /// </summary>
        protected static int RwTimeoutDefault = 180000;

        #endregion DefaultTimeout

        #region ProxyProperties
        // =================================================================================
        // プロキシ設定 主に直接続終了ノードからの通信用
        protected static bool ProxyEnabledForDirectNodes = false;
        /// <summary>
        /// These proxy flags are process-wide statics, read by every request when its
        /// HttpWebRequest is built.
        /// </summary>
        protected static bool ProxyEnabledForStaticNodes = false;
        protected static bool CustomProxyEnabled = false;
        protected static WebProxy CustomProxy = null;

        /// <summary>
        ///  ProxyEnableForDirectNodesがfalseの場合、NoProxyが設定される。
        ///  ProxyEnableForDirectNodesがtrueで、CustomProxyEnableがfalseの場合、DefaultWebProxyが使われる。
        ///  ProxyEnableForDirectNodesがtrueで、CustomProxyEnableがtrueの場合、CustomProxyが使われる。
        ///   (customProxyStringのプロキシのIP・ポートを使う) 
        /// </summary>
        public static void SetProxyProperties(
            bool proxyEnabledForDirectNodes, 
            bool proxyEnabledForStaticNodes, 
            bool customProxyEnabled, string customProxyString)
        {
            ProxyEnabledForDirectNodes = proxyEnabledForDirectNodes;
            ProxyEnabledForStaticNodes = proxyEnabledForStaticNodes;
            CustomProxyEnabled = customProxyEnabled;

            // A null or unparsable proxy string is caught and turns the custom proxy off, so later
            // requests fall back to the system default proxy when proxies are enabled. CustomProxy
            // keeps its earlier object in that case.
            if (CustomProxyEnabled)
            {
                // カスタムプロキシは設定の変更があった時にしか適用されないので、
                // ここで強制的にカスタムプロキシを設定する。
                try
                {
                    Uri proxyUri = new Uri(customProxyString);
                    CustomProxy = new WebProxy();
                    CustomProxy.Address = proxyUri;
                }
                catch
                {
                    CustomProxyEnabled = false; // 以降もエラーが発生すると思われるので処理を打ち切る
                }
            }
        }

        /// <summary>
        /// Must run after WebReq is created. ProxyEnabledForDirectNodes alone enables a proxy for
        /// every node, static ones included, while ProxyEnabledForStaticNodes adds it only for
        /// StaticEntry nodes. A null Proxy makes the request connect directly.
        /// </summary>
        private void SetProxyPropertiesForCurrentRequest()
        {
            if( (Node.Type == NodeType.StaticEntry && ProxyEnabledForStaticNodes)
                ||
                ProxyEnabledForDirectNodes )
            {
                if (CustomProxyEnabled)
                {
                    WebReq.Proxy = CustomProxy;
                }
                else
                {
                    WebReq.Proxy = WebRequest.DefaultWebProxy;
                }
            }
            else
            {
                // プロキシを使用しない。
                WebReq.Proxy = null;
            }
        }
        #endregion ProxyProperties

        /// <summary> ターゲットの種別　通信生成の段階で値が決定され標準では内容によりNormal/Selfのどちらかになる。
        /// Xall/Xrtp/Multipleの場合、通信する側で宛先を指定する。</summary>
        public enum TargetType { Normal, Self, Xall, Xrtp, Multiple }

        #region プロパティ
        public string TargetHostname
        {
            get { return targetHostname; }
        }
        public MiraRiaCommand CommandId
        {
            get { return commandId; }
        }
        public MiraRiaResultCode ResultCode
        {
            get { return resultCode; }
        }
        public string RawResultString
        {
            get { return rawResultString; }
        }
        public string ResultString
        {
            get { return resultString; }
        }
        public TargetType GetTargetType()
	    {
            return targetType;
	    }
        /// <summary>
        /// True only for Normal and Self, the two types that address one node. Xall, Xrtp and
        /// Multiple count as multi-target.
        /// </summary>
        public bool IsSingleTargetRequest
        {
            get {
                switch ( targetType)
                {
                    case TargetType.Normal:
                    case TargetType.Self:
                        return true;
                    default:
                        return false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Poll interval for every wait loop. Each unfinished slice subtracts this amount from the
        /// remaining time, so the effective limit rounds up to a multiple of it: a 1200 ms timeout
        /// aborts after the third slice, near 1500 ms.
        /// </summary>
        protected static int ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC = 500;
        /// <summary>
        /// Completion is detected through AsyncWaitHandle in the wait loops, so the callback itself
        /// has nothing to do.
        /// </summary>
        private static void nullAsyncCallbackFunc(IAsyncResult ar)
        {
            return;
        }
        #endregion フィールド

        #region 通信パラメータ制御
        /// <summary>
        /// Arguments are in seconds and stored in milliseconds: SetTimeout(30, 90) stores 30000 and
        /// 90000. Call it after construction, because the constructor applies the defaults.
        /// </summary>
        public void SetTimeout(int requestTimeout, int rwTimeout)
        {
            this.requestTimeout = requestTimeout * 1000;
            this.rwTimeout = rwTimeout * 1000;
        }
        /// <summary>
        /// Also takes seconds and stores milliseconds. Existing instances keep their values until
        /// they call UseDefaultTimeout.
        /// </summary>
        public static void SetDefaultTimeout(int requestTimeout, int rwTimeout)
        {
            RequestTimeoutDefault = requestTimeout * 1000;
            RwTimeoutDefault = rwTimeout * 1000;
        }
        public void UseDefaultTimeout()
        {
            requestTimeout = RequestTimeoutDefault;
            rwTimeout = RwTimeoutDefault;
        }
        #endregion 通信パラメータ制御

        /// <summary>
        /// UpdateTargetHost runs here, so targetNode must be non-null and its preferred hostname is
        /// captured now. targetType keeps its default of Normal until a build or a SetXxxTarget
        /// call changes it.
        /// </summary>
        public MiraRiaRequest(NodeInfo targetNode,
                MiraRiaCommand commandId)
        {
            CancelPending = false;
            Node = targetNode;
            AsyncId = 0;
            CommandName = commandId.ToString();
            this.commandId = commandId;
            UseDefaultTimeout();
            UpdateTargetHost();
        }

        public override string ToString()
        {
            if (CommandName == null)
            {
                return base.ToString();
            }
            else
            {
                return CommandName;
            }
        }

        /// <summary>preferHostnameが変更された時にtargetHostnameの値を更新する。</summary>
        /// <returns>更新が行われた時にtrue</returns>
        public bool UpdateTargetHost()
        {
            // Comparing against the stored name lets callers detect a route change, for example
            // before a retry on another route. A null preferred name is stored as well and makes
            // the next build fail with NoRouteToHost.
            string s = Node.GetPreferedRouteHostname();
            if (targetHostname != s)
            {
                targetHostname = s;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// RawResultString/ResultString/resultCodeを invalid値にクリアする。
        /// 通信の前に呼ぶとServer/Client間の通信キャッシュの悪影響を防ぐ。
        /// </summary>
        public void ReleaseResult()
        {
            // When the code is already None nothing is cleared, including WebReq.
            if (resultCode != MiraRiaResultCode.None)
            {
                resultString = "";
                rawResultString = "";
                resultCode = MiraRiaResultCode.None;
                WebReq = null;
            }
        }

        #region 通信受け渡し部

        #region Requestオブジェクトビルド部

        /// <summary> Node/commandId/targetHostname/resultCodeから、RequestURL、HttpWebRequestを構築する。
        /// 通信状態側に問題があってrequest構築が失敗すると、
        /// resultCode=NoRouteToHostもしくはUnknownError状態でfalseを返す。
        /// </summary>
        /// <returns>HttpWebRequestの構築に成功しているとtrue、失敗するとfalse,resultCodeも指定される。</returns>
        protected bool BuildRequestObject()
        {
            return BuildRequestObject(null);
        }

        /// <summary>
        /// RequestURLに追加のクエリパラメータを足してからBuildRequestObjectする時のための汎用関数。
        /// </summary>
        /// <param name="additionalParameter"> appendする文字列、"H=1" でない こと。</param>
        protected bool BuildRequestObject(String additionalParameter)
        {
            // Results are cleared first, so any failure below leaves only its own code and message
            // behind.
            ReleaseResult();

            // An empty or null name gets one refresh from the node. Afterwards only a null name
            // stops the build here.
            if (targetHostname == null || targetHostname == "")
            {
                UpdateTargetHost();
            }
            if (targetHostname == null)
            {
                resultCode = MiraRiaResultCode.NoRouteToHost;
                resultString = Properties.Resources.NoRouteToNode;
                return false;
            }

            // Normal and Self are re-derived on every build. Direct IP, direct host and static
            // routes talk to the node itself (Self), while a remote route goes through the parent
            // with the node's MAC in T. Any other route fails with NoRouteToHost.
            if (targetType == TargetType.Normal || targetType == TargetType.Self)
            {
                switch (Node.Routing.GetPreferredRoute())
                {
                    case ConnectionRoute.DirectIP:
                    case ConnectionRoute.DirectHost:
                    case ConnectionRoute.StaticRoute:
                        targetType = TargetType.Self;
                        break;

                    case ConnectionRoute.Remote:
                        targetType = TargetType.Normal;
                        break;

                    default:
                        resultCode = MiraRiaResultCode.NoRouteToHost;
                        resultString = Properties.Resources.NoRouteToNode;
                        return false;
                }
            }

            switch (targetType)
            {
                case TargetType.Normal:
			        RequestUrl = String.Format("http://{0}/miraria?C={1}&T={2}", targetHostname,
				        CommandName, Node.MacAddr.ToStringWithoutSeparator());
			        AuthPassword = Node.Routing.ParentNode.AuthPassword;
                    break;

		        case TargetType.Self:
			        RequestUrl = String.Format("http://{0}/miraria?C={1}", targetHostname, CommandName);
			        AuthPassword = Node.AuthPassword;
                    break;

                case TargetType.Xall:
                    // Xall, Xrtp and Multiple throw InvalidOperationException unless the derived
                    // class reports support. The exception is not caught here and reaches the
                    // caller of BuildRequestObject.
                    if (!IsXallSupport())
                    {
                        throw new InvalidOperationException();
                    }
                    else
                    {
			            RequestUrl = String.Format("http://{0}/miraria?C={1}&T=XALL", targetHostname, 
                            CommandName);
			            AuthPassword = Node.AuthPassword;
                    }
                    break;

                case TargetType.Xrtp:
                    if (!IsXrtpSupport())
                    {
                       throw new InvalidOperationException();
                    }
                    else
                    {
			            RequestUrl = String.Format("http://{0}/miraria?C={1}&T=XRTP", targetHostname, 
                            CommandName);
			            AuthPassword = Node.AuthPassword;
                    }
                    break;

                case TargetType.Multiple:
                    if (!IsMultipleTargetSupport())
                    {
                        throw new InvalidOperationException();
                    }
                    else
                    {
			            // H=1 marks a multi-target call whose targets travel in the POST body from
			            // BuildMultipleTargetRequestBody. That is why additionalParameter must not
			            // add H=1 again.
			            RequestUrl = String.Format("http://{0}/miraria?C={1}&H=1", targetHostname, 
                            CommandName);
			            AuthPassword = Node.AuthPassword;
                    }
                    break;
            }
            // The extra parameter is appended as given, without escaping: "X=5" produces ...&X=5.
            if(additionalParameter != null)
            {
                RequestUrl += "&";
                RequestUrl += additionalParameter;
            }

            try
            {
                // Errors while creating or configuring the request, such as an invalid URL, become
                // UnknownError with the exception text instead of propagating.
                WebReq = (HttpWebRequest)System.Net.WebRequest.Create(RequestUrl);
                WebReq.UserAgent = VersionInfo.UserAgentString;
                WebReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                SetProxyPropertiesForCurrentRequest();

                // Credentials pair the fixed user name root with the password chosen above. A null
                // password sends no credentials at all.
                if (AuthPassword != null)
                {
                    WebReq.Credentials = new NetworkCredential("root", AuthPassword);
                    WebReq.PreAuthenticate = true;
                }
                WebReq.Timeout = requestTimeout;
                WebReq.ReadWriteTimeout = rwTimeout;
            }
            catch(Exception ex)
            {
                resultCode = MiraRiaResultCode.UnknownError;
                resultString = ex.Message;
                return false;
            }
            return true;
        }


        #endregion Requestオブジェクトビルド部

        /// <summary>派生クラスで通信処理を実装する。基底クラスでは現在の結果コードを返す。</summary>
        public virtual MiraRiaResultCode Request()
        {
            // The base class sends nothing and just reports the current code, None after
            // construction.
            return resultCode;
        }

        /// <summary> 複数ターゲット指定時のリクエストボディを生成する。宛先が無い場合は改行のみとなる。</summary>
        protected Byte[] BuildMultipleTargetRequestBody()
        {
            Byte[] body;
            // The body is "T=", then each MAC without separators followed by a space, then
            // Environment.NewLine, encoded as ASCII. Two targets give "T=<mac1> <mac2> " plus the
            // newline; with no targets the body is just a line break.
            if (targetType == TargetType.Multiple && MTargets.Count > 0)
            {
                StringBuilder sb = new StringBuilder(448);
                sb.Append("T=");
                foreach (MacAddress target in MTargets)
                {
                    sb.Append(target.ToStringWithoutSeparator());
                    sb.Append(' ');
                }
                sb.AppendLine();
                body = Encoding.ASCII.GetBytes(sb.ToString());
            }
            else
            {
                body = new Byte[] { 0x0D, 0x0A };
            }
            return body;
        }

        /// <summary> 非同期コマンドの結果を取得する。</summary>
        public virtual MiraRiaResultCode GetAsyncResult()
        {
            // A missing async id or host gives AsyncPidError without any network call. Otherwise
            // the poll is an ordinary GET that goes through the same parsing and AfterRequest
            // path.
            if (!BuildGetAsyncRequestObject())
            {
                return MiraRiaResultCode.AsyncPidError;
            }
            return HttpGetRequest();
        }

        /// <summary> AsyncIdを用いて非同期結果取得用のHttpWebRequestを構築する。</summary>
        /// <returns>AsyncIdまたは通信先が無い場合はfalse</returns>
        public bool BuildGetAsyncRequestObject()
        {
            // The id is formatted as uppercase hex, matching the hex parse in ParseResultCode, so
            // id 0x1A3 is sent as I=1A3. The password is the one kept from the last
            // BuildRequestObject. Unlike that method, no decompression is requested, and creation
            // errors are not caught here.
            if (AsyncId == 0 || targetHostname == null || targetHostname.Length == 0)
            {
                return false;
            }
            ReleaseResult();
            string url = String.Format("http://{0}/miraria?C=GetAsyncResult&I={1}", targetHostname,
                AsyncId.ToString("X"));
            WebReq = (HttpWebRequest)System.Net.WebRequest.Create(url);
            WebReq.UserAgent = VersionInfo.UserAgentString;
            SetProxyPropertiesForCurrentRequest();

            if (AuthPassword != null)
            {
                WebReq.Credentials = new NetworkCredential("root", AuthPassword);
                WebReq.PreAuthenticate = true;
            }
            WebReq.Timeout = requestTimeout;
            WebReq.ReadWriteTimeout = rwTimeout;
            return true;
        }

        #endregion 受け渡し部

        #region HTTP通信部
        /// <summary> WebReqのリクエストストリームを開く。キャンセル・タイムアウト時はその結果コードを返し、streamはnullとなる。</summary>
        protected MiraRiaResultCode WebReqGetRequestStream(out Stream stream)
        {
            int remainingTimeout = requestTimeout;
            // The operation runs asynchronously while this thread waits in slices. Each unfinished
            // slice checks the cancel flag first, then counts down requestTimeout, and Abort is
            // called before either exit.
            IAsyncResult asyncHandle = WebReq.BeginGetRequestStream(NullAsyncCallback, this);
            while (!asyncHandle.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
            {
                if (CancelPending)
                {
                    // キャンセル指示があれば遠慮なく打ち切る
                    WebReq.Abort();
                    stream = null;
                    return MiraRiaResultCode.Canceled;
                }
                remainingTimeout -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
                if (remainingTimeout <= 0)
                {
                    WebReq.Abort();
                    stream = null;
                    return MiraRiaResultCode.Timeout;
                }

            }

            // Completion within a slice skips both checks. EndGetRequestStream rethrows any
            // WebException, which the calling Http method catches.
            stream = WebReq.EndGetRequestStream(asyncHandle);
            return MiraRiaResultCode.None;
        }

        /// <summary> WebReqのレスポンスを取得する。キャンセル・タイムアウト時はその結果コードを返し、resはnullとなる。</summary>
        protected MiraRiaResultCode WebReqGetResponse(out WebResponse res)
        {
            int remainingTimeout = requestTimeout;
            // Uses the same slice polling as for the request stream, bounded by requestTimeout.
            IAsyncResult asyncHandle = WebReq.BeginGetResponse(NullAsyncCallback, this);
            while (!asyncHandle.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
            {
                if (CancelPending)
                {
                    // キャンセル指示があれば遠慮なく打ち切る
                    WebReq.Abort();
                    res = null;
                    return MiraRiaResultCode.Canceled;
                }
                remainingTimeout -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
                if (remainingTimeout <= 0)
                {
                    WebReq.Abort();
                    res = null;
                    return MiraRiaResultCode.Timeout;
                }

            }
            // An HTTP error status surfaces here as a WebException with ProtocolError, which
            // WebExceptionHandler turns into the status code.
            res = WebReq.EndGetResponse(asyncHandle);
            return MiraRiaResultCode.None;
        }


        /// <summary>
        /// ストリームから指定length(負の値の場合は65536バイト)まで読み込み、rawResultStringに格納する。
        /// </summary>
        protected MiraRiaResultCode ReadFromWebReqStreamToRawString(Stream stream, int length)
        {
            // remainingTimeout is set once, so rwTimeout bounds the total waiting over all reads
            // of the body rather than each read.
            int remainingTimeout = rwTimeout;
            // A negative length, which ContentLength reports as -1 when the header is missing,
            // reads up to 65536 bytes. A known length reads exactly that many bytes in chunks of
            // at most 65536, so 100000 takes at least two reads.
            if (length < 0)
            {
                length = 65536;
            }
            Byte[] buf = new Byte[Math.Min(length, 65536)];
            MemoryStream received = new MemoryStream();
            int remainByte = length;
            int readByte;
            do
            {
                IAsyncResult asyncHandle = stream.BeginRead(buf,
                     0, Math.Min(remainByte, buf.Length), NullAsyncCallback, this);
                while (!asyncHandle.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
                {
                    if (CancelPending)
                    {
                        // キャンセル指示があれば遠慮なく打ち切る
                        WebReq.Abort();
                        return MiraRiaResultCode.Canceled;
                    }
                    remainingTimeout -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
                    if (remainingTimeout <= 0)
                    {
                        WebReq.Abort();
                        return MiraRiaResultCode.Timeout;
                    }
                }
                // A zero-byte read means the stream has ended and stops the loop even if bytes
                // remain. On cancel or timeout the partial data is discarded and rawResultString
                // is left untouched.
                readByte = stream.EndRead(asyncHandle);
                received.Write(buf, 0, readByte);
                remainByte -= readByte;
            } while (remainByte > 0 && readByte > 0);
            // Resultは単一または複数行のASCIIのみ。Ver3.2.0で日本語も扱う。
            // マルチバイトのUTF-8でバイト数指定するため、resultは日本語になっている可能性がある。
            rawResultString = Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length);
            return MiraRiaResultCode.None;
        }
        /// <summary>
        /// バッファの内容をストリームに書き込む。
        /// </summary>
        /// <param name="stream">書き出し先</param>
        protected MiraRiaResultCode WriteToWebReqStream(Stream stream, Byte[] buffer)
        {
            int remainingTimeout = rwTimeout;

            // The whole buffer goes out in a single BeginWrite, polled like the reads and bounded
            // by rwTimeout.
            IAsyncResult asyncHandle = stream.BeginWrite(buffer, 0, buffer.Length,
                NullAsyncCallback, this);
            while (!asyncHandle.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
            {
                if (CancelPending)
                {
                    // キャンセル指示があれば遠慮なく打ち切る
                    WebReq.Abort();
                    return MiraRiaResultCode.Canceled;
                }
                remainingTimeout -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
                if (remainingTimeout <= 0)
                {
                    WebReq.Abort();
                    return MiraRiaResultCode.Timeout;
                }
            }
            stream.EndWrite(asyncHandle);
            return MiraRiaResultCode.None;
        }


        /// <summary> GETで通信し、結果を解析する。</summary>
        public MiraRiaResultCode HttpGetRequest()
        {
            // Returns None without sending when no request has been built, so callers must run a
            // Build method first.
            if (WebReq == null) {
                return MiraRiaResultCode.None;
            }
            WebResponse res=null;
            try
            {
		        // Every handled exit runs AfterRequest exactly once, so derived hooks see each
		        // outcome: cancel or timeout, an HTTP or network failure, or a parsed reply.
		        MiraRiaResultCode r = WebReqGetResponse(out res);
		        if (r != MiraRiaResultCode.None)
                {
			        resultCode = r;
                    AfterRequest();
			        return r;
		        }
		        r = ReadFromWebReqStreamToRawString(res.GetResponseStream(), (int)res.ContentLength);
                if (r != MiraRiaResultCode.None) 
			    {
				    resultCode = r;
				    AfterRequest();
				    return r;
			    }
            }
            catch (WebException ex)
            {
                // Only WebException is caught. Other exceptions propagate without AfterRequest,
                // though the finally block still closes the response.
                WebExceptionHandler(ex);
                AfterRequest();
                return resultCode;
            }
            finally   // インスタンスが存在すればここで走らせる Closeは冪等
            {
                if (res != null) res.Close();
            }
            // Parsing runs after the response is closed, since it needs only rawResultString. A
            // reply whose first two characters are not a number becomes AnalyzeError.
            if (!ParseResultCode())
            {
                resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
                resultCode = MiraRiaResultCode.AnalyzeError;
            }
            AfterRequest();
            return resultCode;
        }

        /// <summary> POSTでデータを送信し、結果を解析する。</summary>
        protected MiraRiaResultCode HttpPostRequest(Byte[] data)
        {
            if (WebReq == null)
            {
                return MiraRiaResultCode.None;
            }
            
            // The method must be set before the request stream is requested, because obtaining the
            // stream starts sending the request.
            WebReq.Method = "POST";

            Stream st = null;
            WebResponse res = null;
            try
            {
                MiraRiaResultCode r = WebReqGetRequestStream(out st);
                if (r != MiraRiaResultCode.None)
                {
                    resultCode = r;
                    AfterRequest();
                    return r;
                }

                r = WriteToWebReqStream(st, data);
                if (r != MiraRiaResultCode.None)
                {
                    resultCode = r;
                    AfterRequest();
                    return r;
                }
                // Closing the request stream completes the body before the response is requested.
                // Nulling it keeps the finally block from disposing it a second time.
                st.Close();
                st = null;

                r = WebReqGetResponse(out res);
                if (r != MiraRiaResultCode.None)
                {
                    resultCode = r;
                    AfterRequest();
                    return r;
                }

                r = ReadFromWebReqStreamToRawString(res.GetResponseStream(), (int)res.ContentLength);
                if (r != MiraRiaResultCode.None)
                {
                    resultCode = r;
                    AfterRequest();
                    return r;
                }
            }
            catch (WebException ex)
            {
                WebExceptionHandler(ex);
                AfterRequest();
                return resultCode;
            }
            finally
            {
                if (st != null)   st.Dispose();
                if (res != null)  res.Close();
            }
            if (!ParseResultCode())
            {
                resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
                resultCode = MiraRiaResultCode.AnalyzeError;
            }
            AfterRequest();
            return resultCode;
        }

        /// <summary> WebReqによるHTTPRequestで、WebException例外を処理し、resultCode/resultString/rawResultStringの形にして
        /// 受け渡す。</summary>
        protected void WebExceptionHandler(WebException e)
        {
            // The message goes into both strings, so rawResultString never keeps stale body text
            // after a failure.
            resultString = e.Message;
            rawResultString = resultString;
            // With ProtocolError the HTTP status becomes the code directly, so a 404 reply gives
            // code 404. Any other status adds 900 to its enum value, so NameResolutionFailure (1)
            // becomes 901.
            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                // HTTPのプロトコルエラーは、HTTPステータスコードをそのまま結果コードとする。
                resultCode = (MiraRiaResultCode)((HttpWebResponse)e.Response).StatusCode;
                // The error response holds its connection until it is closed.
                e.Response.Close();
            }
            else
            {
                // それ以外はWebExceptionStatusに900を加算した値を結果コードとする。
                resultCode = (MiraRiaResultCode)((int)e.Status + 900);
            }
        }
        #endregion HTTP通信部

        #region ポスト通信部

        /// <summary> rawResultStringを解析してresultCode/resultStringを設定する。結果コードが解析できない場合はfalseを返す。</summary>
        protected bool ParseResultCode()
        {
            // The code comes from the first two characters of the reply, so "20\n..." gives 20.
            // None means the start was too short or not a number.
            resultCode = GetMiraRiaResultCode(rawResultString);
            if (resultCode == MiraRiaResultCode.None)
            {
                return false;
            }
            // レスポンスヘッダを検出
            int ind1 = rawResultString.IndexOf("\n");
            // The header is the second line taken from the first newline up to the second, keeping
            // its leading newline: "22\n1A3\nrest" gives "\n1A3". Without a second newline it
            // stays empty.
            string header = "";
            if (ind1 > 0)
            {
                int ind2 = rawResultString.IndexOf("\n", ind1 + 1);
                if (ind2 > 0)
                {
                    header = rawResultString.Substring(ind1, ind2 - ind1);
                }
            }

            // HexNumber allows leading and trailing white space, so the newline inside "\n1A3" is
            // accepted and the id parses as 0x1A3.
            if (resultCode == MiraRiaResultCode.AcceptAsyncCmd)
            {
                uint asyncId;
                // asyncidの解析に失敗してもかまわない。失敗時は値を更新しない。
                if (uint.TryParse(header, NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out asyncId))
                {
                    AsyncId = asyncId;
                }
            }
            else if (resultCode == MiraRiaResultCode.MultipleResult)
            {
                ParseMultipleResult();
            }
            // The message is chosen from the code. For InternalServerError the header text,
            // newline included, is appended to it.
            resultString = ConvertMiraRiaResultMessage(resultCode);
            if (resultCode == MiraRiaResultCode.InternalServerError)
            {
                // InternalServerErrorの場合のみ、レスポンスヘッダにメッセージが返却される。
                if (!String.IsNullOrWhiteSpace(header))
                {
                    resultString += header;
                }
            }

            return true;
        }

        public static MiraRiaResultCode GetMiraRiaResultCode(string s)
        {
            // Int32.TryParse on two characters also accepts forms such as " 5" or "-1". Any parsed
            // value is cast even if the enum has no such member, and ConvertMiraRiaResultMessage
            // then falls back to the number's text.
            if (s.Length < 2)
            {
                return MiraRiaResultCode.None;
            }

            int result;
            if(!Int32.TryParse(s.Substring(0, 2), out result))
            {
                return MiraRiaResultCode.None;
            }
            return (MiraRiaResultCode)result;
        }

        /// <summary> 複数ターゲッティングのレスポンスを解析してMResultsに格納する。</summary>
        /// <returns>レスポンスの件数</returns>

        protected int ParseMultipleResult()
        {
            // Each non-empty line is read as <mac>,<code>: "<mac>,20" adds code 20 for that MAC.
            // Lines without a comma, or whose MAC does not parse, are skipped silently, and only
            // the first two characters of the code field count.
            MResults = new List<MiraRiaResultSet>();
            String[] strLines = rawResultString.Split(new char[]{ ('\n'),
                                                                    ('\r') } ,
                                                        StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in strLines)
            {
                String[] strSet = s.Split(',');
                if (strSet.Length < 2)
                {
                    continue;
                }
                MiraRiaResultCode code = GetMiraRiaResultCode(strSet[1]);
                MacAddress target;
                if (MacAddress.TryParse(strSet[0], out target))
                {
                    MResults.Add(new MiraRiaResultSet(code,
                                                ConvertMiraRiaResultMessage(code),
                                                target));
                }
            }
            return MResults.Count;
        }

        /// <summary> MiraRiaResultCodeを表示用のメッセージに変換する。 </summary>
        /// <param name="resultCode">変換する</param>
        /// <returns>変換した文字列</returns>
        public static string ConvertMiraRiaResultMessage(MiraRiaResultCode resultCode)
        {
            // NoRouteToHost shares the NodeNotFound text. Codes without a case, such as HTTP
            // statuses and the 900-offset network codes, fall back to the enum name or the bare
            // number.
            switch (resultCode)
            {
                case MiraRiaResultCode.NoRouteToHost:
                    return Properties.Resources.MirariaCodeMsg_NodeNotFound;

                case MiraRiaResultCode.AnalyzeError:
                    return Properties.Resources.MirariaCodeMsg_AnalyzeError;

                case MiraRiaResultCode.Canceled:
                    return Properties.Resources.MirariaCodeMsg_Canceled;

                case MiraRiaResultCode.InternalSchedulerError:
                    return Properties.Resources.MirariaCodeMsg_InternalSchedulerError;


                case MiraRiaResultCode.LocalFileIOError:
                    return Properties.Resources.MirariaCodeMsg_LocalFileIOError;

                case MiraRiaResultCode.OK:
                    return Properties.Resources.MirariaCodeMsg_OK;

                case MiraRiaResultCode.CompleteAsyncCmd:
                    return Properties.Resources.MirariaCodeMsg_CompleteAsyncCmd;

                case MiraRiaResultCode.AcceptAsyncCmd:
                    return Properties.Resources.MirariaCodeMsg_AcceptAsyncCmd;

                case MiraRiaResultCode.AsyncCmdInProgress:
                    return Properties.Resources.MirariaCodeMsg_AsyncCmdInProgress;

                case MiraRiaResultCode.CmdNotFound:
                    return Properties.Resources.MirariaCodeMsg_CmdNotFound;

                case MiraRiaResultCode.NodeNotFound:
                    return Properties.Resources.MirariaCodeMsg_NodeNotFound;

                case MiraRiaResultCode.DataBodyMissing:
                    return Properties.Resources.MirariaCodeMsg_DataBodyMissing;

                case MiraRiaResultCode.DataBodyError:
                    return Properties.Resources.MirariaCodeMsg_DataBodyError;

                case MiraRiaResultCode.CmdNotSupport:
                    return Properties.Resources.MirariaCodeMsg_CmdNotSupport;

                case MiraRiaResultCode.AsyncPidError:
                    return Properties.Resources.MirariaCodeMsg_AsyncPidError;

                case MiraRiaResultCode.AsyncCmdBusy:
                    return Properties.Resources.MirariaCodeMsg_AsyncCmdBusy;

                case MiraRiaResultCode.Obsolute__AsyncPidError:
                    return Properties.Resources.MirariaCodeMsg_Obsolute__AsyncPidError;

                case MiraRiaResultCode.CmdTempUnacceptable:
                    return Properties.Resources.MirariaCodeMsg_CmdTempUnacceptable;

                case MiraRiaResultCode.AsyncResultTimeout:
                    return Properties.Resources.MirariaCodeMsg_AsyncResultTimeout;

                case MiraRiaResultCode.FileNotFound:
                    return Properties.Resources.MirariaCodeMsg_FileNotFound;

                case MiraRiaResultCode.StorageDeviceNotReady:
                    return Properties.Resources.MirariaCodeMsg_StorageDeviceNotReady;

                case MiraRiaResultCode.FileSizeLimitExceed:
                    return Properties.Resources.MirariaCodeMsg_FileSizeLimitExceed;

                case MiraRiaResultCode.PermissionDenied:
                    return Properties.Resources.MirariaCodeMsg_PermissionDenied;

                case MiraRiaResultCode.GeneralFileIoError:
                    return Properties.Resources.MirariaCodeMsg_GeneralFileIoError;

                case MiraRiaResultCode.InternalServerError:
                    return Properties.Resources.MirariaCodeMsg_InternalServerError;


            }
            return resultCode.ToString();
        }
        #endregion ポスト通信部


        #region 通信内容カスタムメソッド
        /// <summary>コマンドの説明文字列を返す。派生クラスでオーバーライドする。</summary>
        public virtual String GetCommandDescription()
        {
            return "GARRIMEX-RPC Empty Command";
        }

        /// <summary> リクエスト完了時に呼ばれ、resultCodeに応じて各種後処理メソッドを呼び出す。</summary>
        /// <returns>成功した時true</returns>
        protected virtual bool AfterRequest()
        {
            // postRequest後の処理を転送する
            switch (resultCode)
            {
                // OK and CompleteAsyncCmd count as finished results, and AcceptAsyncCmd and
                // AsyncCmdInProgress as pending async work. Everything else, including Canceled,
                // Timeout and network codes, counts as an error. The Http methods ignore the
                // returned value.
                case MiraRiaResultCode.OK:
                case MiraRiaResultCode.CompleteAsyncCmd:
                    return AfterReceiveResult();

                case MiraRiaResultCode.AcceptAsyncCmd:
                case MiraRiaResultCode.AsyncCmdInProgress:
                    return AfterRequestAsyncProgress();

                default:
                    return AfterRequestError();
            }
        }

        /// <summary> Request後処理部:非同期リクエストを受け取った時</summary>
        /// <returns> 成功した時true </returns>
        protected virtual bool AfterRequestAsyncProgress()
        {
            // The base hooks do nothing and report false. Derived classes override the outcomes
            // they care about.
            return false;
        }


        /// <summary> Request後処理部:コマンド結果エラー・通信エラーが返った時</summary>
        /// <returns> 成功した時true </returns>
        protected virtual bool AfterRequestError()
        {
            return false;
        }

        /// <summary> Request後処理部:コマンドの結果が返ってきて処理した時(する時) </summary>
        /// <returns> 成功した時true </returns>
        protected virtual bool AfterReceiveResult()
        {
            return false;
        }

        #endregion

        public void SetXallTarget()
        {
            // Must be called before BuildRequestObject; from then on the type is no longer
            // re-derived from the route.
            targetType = TargetType.Xall;
        }
        public void SetXrtpTarget()
        {
            targetType = TargetType.Xrtp;
        }
        public void SetMultipleTarget()
        {
            // Replaces any earlier list, so targets must be added after this call and before the
            // body is built.
            MTargets = new List<MacAddress>();
            targetType = TargetType.Multiple;
        }

        /// <summary> 具象クラス毎に宛先XALLサポートの確認(デフォルトはfalseを返す)</summary>
        public virtual bool IsXallSupport()
        {
            return false;
        }

        /// <summary> 同上 </summary>
        public virtual bool IsXrtpSupport()
        {
            return false;
        }

        /// <summary> 同上 </summary>
        public virtual bool IsMultipleTargetSupport()
        {
            return false;
        }

        /// <summary> リクエストのキャンセル要求を受け取る</summary>
        /// <returns>キャンセル要求を受け付けた時true</returns>
        public virtual bool CancelRequest()
        {
            // Only raises the flag. The running wait loop sees it within one poll slice and aborts
            // the request. The flag is reset only in the constructor, so later waits on the same
            // instance abort at their first unfinished slice.
            CancelPending = true;
            return true;
        }

        #region メソッド(Event)
        /// <summary>メッセージのイベント　複数個所にメッセージが出ないよう、このメソッドに集約する。</summary>
        public event EventHandler<UpdateProgressMessageEventArgs> UpdateProgressMessage;
        protected virtual void OnUpdateProgressMessage(string message)
        {
            // Handlers run synchronously on the thread that calls this method. With no subscribers
            // the message is dropped.
            if (UpdateProgressMessage != null)
            {
                UpdateProgressMessage(this, new UpdateProgressMessageEventArgs(message) );
            }
        }
        #endregion
    }
    /// <summary>
    /// Carries one progress text from OnUpdateProgressMessage to the subscribers of
    /// UpdateProgressMessage.
    /// </summary>
    public class UpdateProgressMessageEventArgs : EventArgs
    {
        public string Message;

        public UpdateProgressMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
