/*
 * Turns MIRARIA commands into HTTP requests to a node, sent either to the node itself or relayed
 * through a parent chosen from the node's routing. The text reply is parsed into a result code and
 * a message. Proxy and timeout defaults are static and shared by every instance. Each instance
 * holds one HttpWebRequest and the fields of its latest reply. Every network step uses the same
 * wait loop, which polls in 500 ms slices so that CancelRequest or the timeout budget can abort
 * it. A reply starts with a two-digit code, and the next line may carry an async job id, extra
 * error text, or per-MAC lines.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;


namespace TelleVex
{
	/// <summary>
	/// Base for all MIRARIA commands. A subclass builds its URL with BuildRequestObject, sends it
	/// with HttpGetRequest or HttpPostRequest, and handles the outcome in the After* hooks. Results
	/// stay on the instance until the next request or ReleaseResult.
	/// </summary>
	public class MiraRiaRequest
	{
		/// <summary>
		/// BuildRequestObject switches between Normal and Self according to the current route.
		/// Xall, Xrtp and Multiple come from the Set*Target methods, and each adds its own query
		/// parameter to the URL.
		/// </summary>
		public enum TargetType
		{
			Normal,
			Self,
			Xall,
			Xrtp,
			Multiple,
		} // enum TargetType


		// 本当はputterやpipeと同じように、NodeInfoを持つのではなくNodeInfoのMACを持つだけの方が好ましい
		public NodeInfo Node;

		// SX設定でAP時に使われる
		protected string targetHostname;
		public string TargetHostname { get { return targetHostname; } }
		/// <summary>
		/// Enum name of the command, used both as the C= query value and as ToString's display
		/// text.
		/// </summary>
		protected string CommandName;
		protected MiraRiaCommand commandId;
		public MiraRiaCommand CommandId { get { return commandId; } }
		/// <summary>
		/// Job id taken from an accepted async reply. 0 means none, and then
		/// BuildGetAsyncRequestObject refuses to build. ReleaseResult does not reset it.
		/// </summary>
		protected uint AsyncId;
		/// <summary>
		/// None means no finished request or a cleared result. ReleaseResult returns early on None.
		/// </summary>
		protected MiraRiaResultCode resultCode;
		public MiraRiaResultCode ResultCode { get { return resultCode; } }
		/// <summary>
		/// Whole reply body decoded as UTF-8, or the exception message when the request ended in a
		/// WebException.
		/// </summary>
		protected string rawResultString;
		public string RawResultString { get { return rawResultString; } }
		protected HttpWebRequest WebReq;
		/// <summary>
		/// Set by BuildRequestObject and reused by BuildGetAsyncRequestObject, so async polling
		/// sends the same credentials as the command that started the job.
		/// </summary>
		protected string AuthPassword;
		protected string resultString;
		public string ResultString { get { return resultString; } }
		protected string RequestUrl;
		protected TargetType targetType;
		public TargetType GetTargetType() { return targetType; }
		/// <summary>
		/// Null until SetMultipleTarget is called. BuildMultipleTargetRequestBody reads it only for
		/// Multiple targets.
		/// </summary>
		public List<MacAddress> MTargets;				//!< Maltiple Comandの場合のMACアドレスのリスト
		/// <summary>
		/// Replaced by each ParseMultipleResult call. ReleaseResult leaves it in place.
		/// </summary>
		public List<MiraRiaResultSet> MResults;			//!< Multiple Command のリザルト
		/// <summary>
		/// Both values are in milliseconds. requestTimeout bounds getting the request stream and
		/// the response; rwTimeout bounds all reads of one body together, or its write.
		/// </summary>
		protected int requestTimeout;
		protected int rwTimeout;
		/// <summary>
		/// Set by CancelRequest and cleared only in the constructor. Once it is set, every later
		/// wait on this instance that has not finished by its first 500 ms poll ends as Canceled.
		/// </summary>
		protected bool CancelPending;

		// constant declaration
		protected static int ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC = 500;
		/// <summary>
		/// Defaults in milliseconds: 60 s to get the stream or response, 180 s for reading or
		/// writing a body.
		/// </summary>
		protected static int RequestTimeoutDefault = 60 * 1000;
		protected static int RwTimeoutDefault = 180 * 1000;

		/// <summary>
		/// Applied to each new request by SetProxyPropertiesForCurrentRequest and changed together
		/// through SetProxyProperties.
		/// </summary>
		protected static bool ProxyEnabledForDirectNodes = false;
		protected static bool ProxyEnabledForStaticNodes = false;
		protected static bool CustomProxyEnabled = false;
		protected static WebProxy CustomProxy = null;
		/// <summary>
		/// Passed to every Begin* call. Completion is detected by waiting on the wait handle
		/// instead, so this callback does nothing.
		/// </summary>
		protected static AsyncCallback NullAsyncCallback = new AsyncCallback(nullAsyncCallbackFunc);


		private static void nullAsyncCallbackFunc(IAsyncResult ar)
		{
			// do nothing.
		}


		/// <summary>
		/// True for Normal and Self, the two types that address one node. Xall, Xrtp and Multiple
		/// give false.
		/// </summary>
		public bool IsSingleTargetRequest
		{
			get
			{
				switch (targetType)
				{
					case TargetType.Normal:
					case TargetType.Self:
						return true;
					default:
						return false;
				} //switch
			}
		}


		/// <summary>
		/// Stores the flags for all later requests. A null or relative customProxyString makes the
		/// Uri constructor throw; that turns the custom proxy off, so proxied requests then use the
		/// system default proxy.
		/// </summary>
		public static void SetProxyProperties(bool proxyEnabledForDirectNodes,
											  bool proxyEnabledForStaticNodes,
											  bool customProxyEnabled,
											  string customProxyString)
		{
			ProxyEnabledForDirectNodes = proxyEnabledForDirectNodes;
			ProxyEnabledForStaticNodes = proxyEnabledForStaticNodes;
			CustomProxyEnabled = customProxyEnabled;

			if (CustomProxyEnabled)
			{
				try
				{
					Uri proxyUri = new Uri(customProxyString);
					CustomProxy = new WebProxy();
					CustomProxy.Address = proxyUri;
				}
				catch
				{
					CustomProxyEnabled = false;
				}
			} // if
		} // public static void SetProxyProperties()

		/// <summary>
		/// Takes seconds and stores milliseconds, e.g. 30 gives 30000. Only instances that run
		/// their constructor or UseDefaultTimeout afterwards pick up the new values.
		/// </summary>
		public static void SetDefaultTimeout(int requestTimeout, int rwTimeout)
		{
			RequestTimeoutDefault = requestTimeout * 1000;
			RwTimeoutDefault = rwTimeout * 1000;
		} // public static void SetDefaultTimeout(int, int)

		/// <summary>
		/// Per-instance override given in seconds. It lasts until UseDefaultTimeout is called, is
		/// read live by the wait loops, and is copied into WebReq at the next build.
		/// </summary>
		public void SetTimeout(int requestTimeout, int rwTimeout)
		{
			this.requestTimeout = requestTimeout * 1000;
			this.rwTimeout = rwTimeout * 1000;
		} // public void SetTimeout(int, int)

		public void UseDefaultTimeout()
		{
			requestTimeout = RequestTimeoutDefault;
			rwTimeout = RwTimeoutDefault;
		} // public void UseDefaultTimeout()

		// コンストラクタ
		public MiraRiaRequest(NodeInfo targetNode, MiraRiaCommand commandId)
		{
			// UpdateTargetHost runs last because it calls into Node, so targetNode must not be
			// null.
			CancelPending = false;
			Node = targetNode;
			AsyncId = 0;
			CommandName = commandId.ToString();
			this.commandId = commandId;
			UseDefaultTimeout();
			UpdateTargetHost();
		}


		// 表示名文字列を返す
		public override string ToString()
		{
			if (CommandName != null)
				return CommandName;
			else
				return base.ToString();
		}


		// 接続先となるホスト名(string)を更新する。変更があればTrueを返す。
		public bool UpdateTargetHost()
		{
			// A null hostname from here is what BuildRequestObject later reports as NoRouteToHost.
			string tmpHostname = Node.GetPreferedRouteHostname();
			if (targetHostname != tmpHostname)
			{
				targetHostname = tmpHostname;
				return true;
			}
			else
			{
				return false;
			}
		}


		// 前回のコマンドの情報は常にめいめいが保持し続けており、溜まり続ける。
		// このメソッドで不要になったリザルト関連の保持情報を解放することができる。
		public void ReleaseResult()
		{
			// Returns early when nothing is stored, so a built but unsent WebReq survives. AsyncId
			// and MResults are left as they are in every case.
			if (resultCode == MiraRiaResultCode.None)
				return;

			resultString = "";
			rawResultString = "";
			resultCode = MiraRiaResultCode.None;
			WebReq = null;
		}


		protected bool BuildRequestObject()
		{
			return BuildRequestObject(null);
		}


		protected bool BuildRequestObject(string additionalParameter)
		{
			// Clears the previous reply first, so a failure below leaves only this attempt's code
			// and message.
			ReleaseResult();

			// Refreshes only when no hostname is cached; a cached hostname is used as is.
			if (targetHostname == null || targetHostname == "")
			{
				UpdateTargetHost();
			}

			// ターゲットがnullの場合の対応
			if (targetHostname == null)
			{
				resultCode = MiraRiaResultCode.NoRouteToHost;
				resultString = Properties.Resources.NoRouteToNode;
				return false;
			} // if


			// ルーティングを見てコネクション方法を決める
			if (targetType == TargetType.Normal || targetType == TargetType.Self)
			{
				ConnectionRoute connectionRoute = Node.Routing.GetPreferredRoute();

				switch (connectionRoute)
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
				} //switch
			} //if

			// Normal sends to the parent's host, names the real target by its MAC in T=, and uses
			// the parent's password. Every other form uses the node's own password.
			if (targetType == TargetType.Normal)
			{
				RequestUrl = String.Format("http://{0}/miraria?C={1}&T={2}", targetHostname, CommandName, Node.MacAddr.ToStringWithoutSeparator());
				AuthPassword = Node.Routing.ParentNode.AuthPassword;
			}
			else if (targetType == TargetType.Self)
			{
				RequestUrl = String.Format("http://{0}/miraria?C={1}", targetHostname, CommandName);
				AuthPassword = Node.AuthPassword;
			}
			else if (targetType == TargetType.Xall)
			{
				// The three unsupported-target checks throw InvalidOperationException before the
				// try below, so callers get an exception rather than a result code.
				if (!IsXallSupport()) throw new InvalidOperationException();
				RequestUrl = String.Format("http://{0}/miraria?C={1}&T=XALL", targetHostname, CommandName);
				AuthPassword = Node.AuthPassword;
			}
			else if (targetType == TargetType.Xrtp)
			{
				if (!IsXrtpSupport()) throw new InvalidOperationException();
				RequestUrl = String.Format("http://{0}/miraria?C={1}&T=XRTP", targetHostname, CommandName);
				AuthPassword = Node.AuthPassword;
			}
			else if (targetType == TargetType.Multiple)
			{
				if (!IsMultipleTargetSupport()) throw new InvalidOperationException();
				RequestUrl = String.Format("http://{0}/miraria?C={1}&H=1", targetHostname, CommandName);
				AuthPassword = Node.AuthPassword;
			} //if

			// Subclasses pass one preformatted key=value string, appended after an ampersand; e.g.
			// "S=Standby" makes the URL end in &S=Standby.
			if (additionalParameter != null)
			{
				RequestUrl += '&';
				RequestUrl += additionalParameter;
			}

			// WebリクエストオブジェクトをURI情報と共にインスタンス化する
			try
			{
				// A failure while creating or configuring the request, such as a malformed URL,
				// becomes UnknownError with the exception text instead of propagating.
				WebReq = (HttpWebRequest)HttpWebRequest.Create(RequestUrl);
				WebReq.UserAgent = VersionInfo.UserAgentString;
				WebReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

				SetProxyPropertiesForCurrentRequest();

				// Credentials use the fixed user name root. With no known password, the request
				// goes out without credentials.
				if (AuthPassword != null)
				{
					WebReq.Credentials = new NetworkCredential("root", AuthPassword);
					WebReq.PreAuthenticate = true;
				} //if

				WebReq.Timeout = requestTimeout;
				WebReq.ReadWriteTimeout = rwTimeout;
			}
			catch (Exception ex)
			{
				resultCode = MiraRiaResultCode.UnknownError;
				resultString = ex.Message;
				return false;
			} //try
			return true;
		}


		private void SetProxyPropertiesForCurrentRequest()
		{
			// The proxy is used for a StaticEntry node when the static flag is on, and for any
			// node when the direct flag is on. Otherwise Proxy is null, so not even the system
			// default proxy is used.
			if ((Node.Type == NodeType.StaticEntry && ProxyEnabledForStaticNodes) ||
					ProxyEnabledForDirectNodes)
			{
				// Proxy ON
				if (CustomProxyEnabled)
				{
					WebReq.Proxy = CustomProxy; // カスタム
				}
				else
				{
					WebReq.Proxy = HttpWebRequest.DefaultWebProxy; // OSデフォルト(PACなど)
				} //if
			}
			else
			{
				// Proxy OFF
				WebReq.Proxy = null;
			} //if
		}



		public virtual MiraRiaResultCode Request()
		{
			return resultCode;
		}

		/// <summary>
		/// With Multiple targets, the body is T= followed by each MAC without separators, each with
		/// a trailing space, then the line break from AppendLine. Two targets give "T=&lt;mac1&gt;
		/// &lt;mac2&gt; " plus that break.
		/// </summary>
		protected byte[] BuildMultipleTargetRequestBody()
		{
			// POST body
			byte[] postData;

			// The type check runs first, so MTargets, which is null outside Multiple, is not read.
			// An empty list also falls through to the bare CR LF.
			if (targetType == TargetType.Multiple && MTargets.Count > 0)
			{
				// 一つの複数コマンドで送る数はたぶん15までと思われる。それ以上はコマンドが一部捨てられる。
				StringBuilder sb = new StringBuilder(32 * 14);

				sb.Append("T=");

				foreach (MacAddress mac in MTargets)
				{
					sb.Append(mac.ToStringWithoutSeparator());
					sb.Append(' ');
				}

				sb.AppendLine();

				postData = Encoding.ASCII.GetBytes(sb.ToString());
			}
			else
			{
				//remote targets were not specified, so send CR LF only.
				postData = new byte[2];
				postData[0] = 0x0d;
				postData[1] = 0x0a;
			} //if
			return postData;
		}


		/// <summary>
		/// Polls the job whose id came from an earlier AcceptAsyncCmd reply. With no id or no host,
		/// it reports AsyncPidError without any network traffic. Otherwise the reply goes through
		/// the same parsing and After* hooks as the original command.
		/// </summary>
		public virtual MiraRiaResultCode GetAsyncResult()
		{
			if (!BuildGetAsyncRequestObject())
				return MiraRiaResultCode.AsyncPidError;

			return HttpGetRequest();
		}

		/// <summary>
		/// Unlike BuildRequestObject, this adds no T= target, no decompression and no try/catch,
		/// and reuses the last AuthPassword. The id is sent as uppercase hex, e.g. 6699 gives
		/// I=1A2B.
		/// </summary>
		public bool BuildGetAsyncRequestObject()
		{
			// スレッドの場合の注意: リクエストオブジェクト生成はメインスレッドで行う必要がある
			if (AsyncId == 0 || targetHostname == null || targetHostname.Length == 0)
				return false;

			ReleaseResult();

			// set URI
			string RequestUrl = String.Format("http://{0}/miraria?C=GetAsyncResult&I={1}", targetHostname, AsyncId.ToString("X"));

			// setup WebRequest
			WebReq = (HttpWebRequest)HttpWebRequest.Create(RequestUrl);
			WebReq.UserAgent = VersionInfo.UserAgentString;
			SetProxyPropertiesForCurrentRequest();

			if (AuthPassword != null)
			{
				WebReq.Credentials = new NetworkCredential("root", AuthPassword);
				WebReq.PreAuthenticate = true;
			} //if

			WebReq.Timeout = requestTimeout;
			WebReq.ReadWriteTimeout = rwTimeout;
			return true;
		}

		/// <summary>
		/// Waits in 500 ms slices, checking for cancellation before the timeout in each slice; the
		/// 60 s default allows at most 120 slices. On cancel or timeout the request is aborted and
		/// stream is null, so callers must check the code first.
		/// </summary>
		protected MiraRiaResultCode WebReqGetRequestStream(out Stream stream)
		{
			// リクエストを送る
			int timeoutRemain = requestTimeout;
			IAsyncResult asyncObj = WebReq.BeginGetRequestStream(NullAsyncCallback, this);

			// wait for async
			while (!asyncObj.AsyncWaitHandle.WaitOne(MiraRiaRequest.ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
			{
				if (CancelPending)
				{
					// 処理の中断操作が入りました。
					WebReq.Abort();
					stream = null;
					return MiraRiaResultCode.Canceled;
				} //if

				timeoutRemain -= MiraRiaRequest.ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
				if (timeoutRemain <= 0)
				{
					// リクエストが時間内に返ってこなかった
					WebReq.Abort();
					stream = null;
					return MiraRiaResultCode.Timeout;
				} //if
			} //while
			stream = WebReq.EndGetRequestStream(asyncObj);
			return MiraRiaResultCode.None;
		}

		// WebReqを使ってサーバからのレスポンスを取得する
		protected MiraRiaResultCode WebReqGetResponse(out WebResponse res)
		{
			// リクエストを送る
			int timeoutRemain = requestTimeout;
			// Same polling scheme as WebReqGetRequestStream, also bounded by requestTimeout.
			IAsyncResult asyncObj = WebReq.BeginGetResponse(NullAsyncCallback, this);

			// wait for async
			while (!asyncObj.AsyncWaitHandle.WaitOne(ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
			{
				if (CancelPending)
				{
					// 処理の中断操作が入りました。
					WebReq.Abort();
					res = null;
					return MiraRiaResultCode.Canceled;
				} //if

				timeoutRemain -= ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
				if (timeoutRemain <= 0)
				{
					// リクエストが時間内に返ってこなかった
					WebReq.Abort();
					res = null;
					return MiraRiaResultCode.Timeout;
				} //if
			} //while
			// An HTTP error status comes out of EndGetResponse as a WebException with
			// ProtocolError, not as a return code.
			res = WebReq.EndGetResponse(asyncObj);
			return MiraRiaResultCode.None;
		} //WebReqGetResponse()

		// GetResponseで取得したストリームから指定した長さだけを取得
		// HttpWebResponse.GetResponseStreamは10秒でタイムアウトするので、StreamのBeginReadで読み込む
		protected MiraRiaResultCode ReadFromWebReqStreamToRawString(Stream stream, int length)
		{
			// One rwTimeout budget covers all the partial reads together, not each read on its
			// own.
			int timeoutRemain = rwTimeout;

			// A ContentLength of -1 means the length is unknown. The read then stops at 65536
			// bytes, and a longer body is cut there.
			if (length < 0) length = 1024 * 64;

			byte[] recieveBytes = new byte[length];
			int receiveSizeRemain = length;
			int receiveCount;
			// Reads into the unfilled tail until the buffer is full or a read returns 0 at end of
			// stream. A 10-byte body arriving as 6 bytes then 4 takes two reads and ends with
			// receiveSizeRemain at 0.
			do
			{
				// 受信する
				IAsyncResult asyncObj = stream.BeginRead(recieveBytes,
															length - receiveSizeRemain,
															receiveSizeRemain,
															NullAsyncCallback, this);

				// wait for async
				while (!asyncObj.AsyncWaitHandle.WaitOne(MiraRiaRequest.ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
				{
					if (CancelPending)
					{
						// 処理の中断操作が入りました。
						WebReq.Abort();
						return MiraRiaResultCode.Canceled;
					} //if

					timeoutRemain -= MiraRiaRequest.ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
					if (timeoutRemain <= 0)
					{
						// リクエストが時間内に返ってこなかった
						WebReq.Abort();
						return MiraRiaResultCode.Timeout;
					} //if
				} //while

				receiveCount = stream.EndRead(asyncObj);

				// receiveCountは受け取ったバイト数
				receiveSizeRemain -= receiveCount;
			}
			while (receiveSizeRemain > 0 && receiveCount > 0);

			// Only the bytes actually received are decoded, so a body shorter than expected gives
			// a shorter string, not trailing zero bytes.
			rawResultString = Encoding.UTF8.GetString(recieveBytes, 0, length - receiveSizeRemain);

			return MiraRiaResultCode.None;
		} //ReadFromWebReqStreamToRawString()


		// WebReqで指定したストリームにバッファを非同期書き込み
		protected MiraRiaResultCode WriteToWebReqStream(Stream stream, byte[] buffer)
		{
			// リクエストを送る
			int timeoutRemain = rwTimeout;
			// Writes the whole buffer with one BeginWrite, under the same cancel and timeout
			// polling, bounded by rwTimeout.
			IAsyncResult asyncObj = stream.BeginWrite(buffer, 0, buffer.Length, NullAsyncCallback, this);

			// wait for async
			while (!asyncObj.AsyncWaitHandle.WaitOne(MiraRiaRequest.ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC))
			{
				if (CancelPending)
				{
					// 処理の中断操作が入りました。
					WebReq.Abort();
					return MiraRiaResultCode.Canceled;
				} //if

				timeoutRemain -= MiraRiaRequest.ASYNCREQUEST_TIMEOUT_CHECK_SPAN_MSEC;
				if (timeoutRemain <= 0)
				{
					// リクエストが時間内に返ってこなかった
					WebReq.Abort();
					return MiraRiaResultCode.Timeout;
				} //if
			} //while

			// EndWriteのタイムアウトはリクエスト確認時に設定値に置き換わる
			stream.EndWrite(asyncObj);
			return MiraRiaResultCode.None;
		} //WriteToWebReqStream()


		// MIRARIA GETコマンド実行関数 共通
		public MiraRiaResultCode HttpGetRequest()
		{
			// When WebReq is null, it returns None at once, sends nothing and runs no After* hook.
			if (WebReq == null)
				return MiraRiaResultCode.None;

			WebResponse resp = null;

			// 分かりやすいようにusing文で囲むよりtry-finally使ってcloseする方が良い
			try
			{
				// Each early return below stores its code and runs AfterRequest once before
				// returning, so subclass hooks see timeouts and cancels too.
				MiraRiaResultCode result = WebReqGetResponse(out resp);
				if (result != MiraRiaResultCode.None)
				{
					resultCode = result;
					AfterRequest();
					return result;
				}

				result = ReadFromWebReqStreamToRawString(resp.GetResponseStream(), (int)resp.ContentLength);
				if (result != MiraRiaResultCode.None)
				{
					resultCode = result;
					AfterRequest();
					return result;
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
				if (resp != null)
					resp.Close();
			}

			// ここからは成功時の処理
			if (!ParseResultCode())
			{
				// リザルトコードと見なせる文字列が無い。応答処理エラー
				resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
				resultCode = MiraRiaResultCode.AnalyzeError;
			}
			// resultCode is returned after AfterRequest has run, so a hook that changes it, as
			// GetFileHash does on a malformed hash, changes what the caller gets.
			AfterRequest();
			return resultCode;
		} //HttpGetRequest()

		// 汎用のPOSTリクエスト実行ルーチン
		protected MiraRiaResultCode HttpPostRequest(byte[] data)
		{
			if (WebReq == null)
				return MiraRiaResultCode.None;

			// POSTリクエストの指定
			WebReq.Method = "POST";

			Stream sendStream = null;
			WebResponse resp = null;

			try
			{
				// セットアップ
				MiraRiaResultCode result = WebReqGetRequestStream(out sendStream);
				if (result != MiraRiaResultCode.None)
				{
					resultCode = result;
					AfterRequest();
					return result;
				}

				result = WriteToWebReqStream(sendStream, data);
				if (result != MiraRiaResultCode.None)
				{
					resultCode = result;
					AfterRequest();
					return result;
				}

				// The body must be fully written and the stream closed before the response is
				// requested. The stream is nulled after closing so the finally block does not
				// dispose it again.
				sendStream.Close();
				sendStream = null;

				result = WebReqGetResponse(out resp);
				if (result != MiraRiaResultCode.None)
				{
					resultCode = result;
					AfterRequest();
					return result;
				}

				result = ReadFromWebReqStreamToRawString(resp.GetResponseStream(), (int)resp.ContentLength);
				if (result != MiraRiaResultCode.None)
				{
					resultCode = result;
					AfterRequest();
					return result;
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
				if (sendStream != null)
					sendStream.Dispose();
				if (resp != null)
					resp.Close();
			}

			// ここから成功した場合の処理
			if (!ParseResultCode())
			{
				// リザルトコードと見なせる文字列が無い。応答処理エラー
				resultString = Properties.Resources.MirariaCodeMsg_AnalyzeError;
				resultCode = MiraRiaResultCode.AnalyzeError;
			}
			AfterRequest();
			return resultCode;
		} //HttpPostRequest()


		// WebExceptionハンドリング
		protected void WebExceptionHandler(WebException e)
		{
			// The exception text is also stored as the raw result, so RawResultString shows the
			// failure.
			resultString = e.Message;
			rawResultString = resultString;

			// An HTTP status is cast straight to a result code, e.g. 404 becomes
			// (MiraRiaResultCode)404. Transport failures get 900 added, e.g. NameResolutionFailure
			// (1) becomes 901, which puts them above both the two-digit codes and HTTP statuses.
			if (e.Status == WebExceptionStatus.ProtocolError)
			{
				// HTTPのレベルでサーバーと接続できて、コードも帰ってきたけどコードが帰ってきたけど200でない
				resultCode = (MiraRiaResultCode)((HttpWebResponse)e.Response).StatusCode;
				// The error response holds its connection until it is closed.
				e.Response.Close();
			}
			else
			{
				// 例えばDNSが見つからないとか、タイムアウトとか、リモートホストに拒絶されたとか
				resultCode = (MiraRiaResultCode)((int)e.Status + 900);
			} // else
		} // protected void WebExceptionHandler(WebException e)

		protected bool ParseResultCode()
		{
			// Parses in order: the code from the first two characters, then the text between the
			// first and second LF, then handling for the specific code.
			resultCode = GetMiraRiaResultCode(rawResultString);
			if (resultCode == MiraRiaResultCode.None)
				return false;

			int firstLF = rawResultString.IndexOf("\n");
			string additionalString = "";

			// For a reply of two code digits followed by \n1A2B\n, firstLF is 2 and secondLF is 7,
			// so additionalString is \n1A2B with its leading LF. With no second LF it stays empty.
			if (firstLF > 0)
			{
				// get values between first LF and second LF.
				int secondLF = rawResultString.IndexOf("\n", firstLF + 1);
				if (secondLF > 0)
					additionalString = rawResultString.Substring(firstLF, secondLF - firstLF);
			}

			if (resultCode == MiraRiaResultCode.AcceptAsyncCmd)
			{
				uint asyncId;
				// HexNumber accepts the leading LF as white space, so \n1A2B parses to 6699. A
				// failed parse leaves the previous AsyncId in place.
				if (UInt32.TryParse(additionalString, System.Globalization.NumberStyles.HexNumber, null, out asyncId))
				{
					AsyncId = asyncId;
				}
			}
			else if (resultCode == MiraRiaResultCode.MultipleResult)
			{
				ParseMultipleResult();
			} //if

			resultString = ConvertMiraRiaResultMessage(resultCode);

			// Only InternalServerError shows the extra line. It is appended with its leading LF,
			// so the message spans two lines.
			if (resultCode == MiraRiaResultCode.InternalServerError && additionalString.Trim().Length > 0)
				resultString += additionalString;

			return true;
		} // protected bool ParseResultCode()

		public static MiraRiaResultCode GetMiraRiaResultCode(string s)
		{
			// Reads the first two characters as a decimal code, e.g. "12\n" or a multiple-target
			// field "12" gives 12. A non-numeric start gives None, which callers treat as unparseable.
			if (s.Length < 2)
				return MiraRiaResultCode.None;

			string s_rpccode = s.Substring(0, 2);
			int result;

			if (!Int32.TryParse(s_rpccode, out result))
				return MiraRiaResultCode.None;

			return (MiraRiaResultCode)result;
		}

		/// <summary>
		/// Splits each non-empty line on commas and keeps a line only if it has a second field and
		/// its first field parses as a MAC. The target's code comes from the first two characters
		/// of that second field. Returns the number of entries kept.
		/// </summary>
		protected int ParseMultipleResult()
		{
			MResults = new List<MiraRiaResultSet>();

			char[] delimiters = { '\n', '\r' };
			string[] resultLines = rawResultString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

			System.Collections.IEnumerator ie = resultLines.GetEnumerator();
			while (ie.MoveNext())
			{
				// result line: {macaddr},{errorNumber}...
				string[] values = ((string)ie.Current).Split(',');

				MacAddress mac;
				if (values.Length >= 2 && MacAddress.TryParse(values[0], out mac))
				{
					MiraRiaResultCode errorNumber = GetMiraRiaResultCode(values[1]);
					MResults.Add(new MiraRiaResultSet(errorNumber,
													ConvertMiraRiaResultMessage(errorNumber),
													mac));
				}
			}

			return MResults.Count;
		}

		// メンバRPCResultStringに結果メッセージを入れる
		// 他、どのようなアクションをとるかはサブクラスで実装する
		public static string ConvertMiraRiaResultMessage(MiraRiaResultCode resultCode)
		{
			switch (resultCode)
			{
				case MiraRiaResultCode.AnalyzeError:		// != OK の時に生成される文字
					return Properties.Resources.MirariaCodeMsg_AnalyzeError;
				case MiraRiaResultCode.NoRouteToHost:		// 10: no host available
					return Properties.Resources.MirariaCodeMsg_NodeNotFound;
				case MiraRiaResultCode.Canceled:			// 12
					return Properties.Resources.MirariaCodeMsg_Canceled;
				case MiraRiaResultCode.InternalSchedulerError:  // 13
					return Properties.Resources.MirariaCodeMsg_InternalSchedulerError;
				case MiraRiaResultCode.LocalFileIOError:		// 14
					return Properties.Resources.MirariaCodeMsg_LocalFileIOError;
				case MiraRiaResultCode.OK:
					return Properties.Resources.MirariaCodeMsg_OK;
				case MiraRiaResultCode.CompleteAsyncCmd:
					return Properties.Resources.MirariaCodeMsg_CompleteAsyncCmd;
				case MiraRiaResultCode.AcceptAsyncCmd:
					return Properties.Resources.MirariaCodeMsg_AcceptAsyncCmd;
				case MiraRiaResultCode.AsyncCmdInProgress:
					return Properties.Resources.MirariaCodeMsg_AsyncCmdInProgress;
				case MiraRiaResultCode.CmdNotFound:		// = MIRARIA_RESULT_CMD_NOT_SUPPORTED
					return Properties.Resources.MirariaCodeMsg_CmdNotFound;
				case MiraRiaResultCode.NodeNotFound:		// = MIRARIA_RESULT_NODE_NOT_FOUND
					return Properties.Resources.MirariaCodeMsg_NodeNotFound;
				case MiraRiaResultCode.DataBodyMissing:	// = MIRARIA_RESULT_DATA_BODY_MISSING
					return Properties.Resources.MirariaCodeMsg_DataBodyMissing;
				case MiraRiaResultCode.DataBodyError:		// = MIRARIA_RESULT_DATA_BODY_ERROR;
					return Properties.Resources.MirariaCodeMsg_DataBodyError;
				case MiraRiaResultCode.CmdNotSupport:		// = MIRARIA_RESULT_CMD_NOT_SUPPORT
					return Properties.Resources.MirariaCodeMsg_CmdNotSupport;
				case MiraRiaResultCode.AsyncPidError:
					return Properties.Resources.MirariaCodeMsg_AsyncPidError;
				case MiraRiaResultCode.AsyncCmdBusy:
					return Properties.Resources.MirariaCodeMsg_AsyncCmdBusy;
				case MiraRiaResultCode.Obsolute__AsyncPidError:
					return Properties.Resources.MirariaCodeMsg_Obsolute__AsyncPidError;
				case MiraRiaResultCode.CmdTempUnacceptable:
					return Properties.Resources.MirariaCodeMsg_CmdTempUnacceptable;
				case MiraRiaResultCode.AsyncResultTimeout:   // = MIRARIA_RESULT_RESULT_TIMEOUT
					return Properties.Resources.MirariaCodeMsg_AsyncResultTimeout;
				case MiraRiaResultCode.FileNotFound:		// = MIRARIA_RESULT_FILE_OPEN_ERROR
					return Properties.Resources.MirariaCodeMsg_FileNotFound;
				case MiraRiaResultCode.StorageDeviceNotReady:// = MIRARIA_RESULT_STORAGE_NOT_READY
					return Properties.Resources.MirariaCodeMsg_StorageDeviceNotReady;
				case MiraRiaResultCode.FileSizeLimitExceed:  // = MIRARIA_RESULT_FILE_SIZE_TOO_LARGE
					return Properties.Resources.MirariaCodeMsg_FileSizeLimitExceed;
				case MiraRiaResultCode.PermissionDenied:		// = MIRARIA_RESULT_FORBIDDEN
					return Properties.Resources.MirariaCodeMsg_PermissionDenied;
				case MiraRiaResultCode.GeneralFileIoError:  // = MIRARIA_RESULT_FILE_IO_ERROR
					return Properties.Resources.MirariaCodeMsg_GeneralFileIoError;
				case MiraRiaResultCode.InternalServerError: // = MIRARIA_RESULT_INTERNAL_ERROR
					return Properties.Resources.MirariaCodeMsg_InternalServerError;

				default:
					return resultCode.ToString();
			}
		}



		public virtual string GetCommandDescription() { return "MIRARIA Empty Command"; }

		/// <summary>
		/// Runs once per finished request. OK and CompleteAsyncCmd go to AfterReceiveResult, and
		/// accepted or running async jobs go to AfterRequestAsyncProgress. Everything else,
		/// including Canceled, Timeout and HTTP errors, goes to AfterRequestError. The base hooks
		/// do nothing and return false.
		/// </summary>
		protected virtual bool AfterRequest()
		{
			switch (resultCode)
			{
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

		protected virtual bool AfterRequestAsyncProgress() { return false; }
		protected virtual bool AfterRequestError() { return false; }
		protected virtual bool AfterReceiveResult() { return false; }



		// 以下ターゲット周りのサブルーチン

		// Xallになる
		public void SetXallTarget()
		{
			// Takes effect at the next BuildRequestObject, which skips the route check for this
			// type and throws unless IsXallSupport is overridden to return true.
			targetType = TargetType.Xall;
		}


		public void SetXrtpTarget()
		{
			targetType = TargetType.Xrtp;
		}


		// Multipleターゲットになる
		public void SetMultipleTarget()
		{
			// Starts a fresh, empty MAC list on each call, so callers fill MTargets afterwards. An
			// empty list still sends only CR LF.
			MTargets = new List<MacAddress>();
			targetType = TargetType.Multiple;
		}


		/// <summary>
		/// Each of the three support checks returns false here, so a subclass must override the
		/// matching one before an Xall, Xrtp or Multiple request can be built.
		/// </summary>
		public virtual bool IsXallSupport()
		{
			return false;
		}

		public virtual bool IsXrtpSupport()
		{
			return false;
		}

		public virtual bool IsMultipleTargetSupport()
		{
			return false;
		}

		/// <summary>
		/// Only sets the flag. A running wait loop sees it within one 500 ms slice and aborts the
		/// request. Nothing here can fail, so the result is always true.
		/// </summary>
		public virtual bool CancelRequest()
		{
			CancelPending = true;
			return true;
		}


		public event EventHandler<UpdateProgressMessageEventArgs> UpdateProgressMessage;

		/// <summary>
		/// Raises UpdateProgressMessage on the calling thread; with no subscribers nothing happens.
		/// </summary>
		protected virtual void OnUpdateProgressMessage(string message)
		{
			if (UpdateProgressMessage != null)
			{
				UpdateProgressMessage(this, new UpdateProgressMessageEventArgs(message));
			}
		}

	} // class

} // namespace
