/*
 * Outcomes of a remote command, grouped in ranges: 10–81 for command, busy, file and internal
 * results, 200–503 mirroring HTTP status codes, and 901–920 for transport failures. The last group
 * (11–14 and 32) is declared at the end but numbered inside the low range. MiraRiaResultParser
 * sorts these codes into error, complete and temporary classes, so a new value here also needs a
 * decision about its switch statements.
 */
namespace TelleVex
{
    /// <summary>
    /// リモートコマンドの実行結果 
    /// </summary>
    public enum MiraRiaResultCode
    {
        /// <summary>
        /// None is not one of the four non-error codes, so MiraRiaResultParser.IsErrorCode reports
        /// it as an error.
        /// </summary>
        None = 0,                   // 初期値。通常は使われない安全弁。

        AnalyzeError = 10,          // コマンド送信でエラー

        /// <summary>
        /// OK and CompleteAsyncCmd are the only codes that MiraRiaResultParser.IsCompleteCode
        /// treats as finished.
        /// </summary>
        OK = 20,                      // 正常終了
        CompleteAsyncCmd = 21,          // 正常終了２：同期コマンド（リモートアクセス）のみ

        /// <summary>
        /// Both async codes count as non-errors but not as complete, so callers see them as still
        /// pending.
        /// </summary>
        AcceptAsyncCmd = 30,            // 非同期コマンド受付
        AsyncCmdInProgress = 31,        // 非同期コマンド進行中

        /////////// 個別の結果 ///////////
        CmdNotFound = 40,               // 指定されたコマンドが無い
        NodeNotFound = 41,              // 指定のノードがない
        DataBodyMissing = 42,           // POSTデータが必要だが与えられなかった
        DataBodyError = 43,             // POSTデータの受信形式が正しくない
        CmdNotSupport = 44,             // 未対応コマンド（開発途上など）

        AsyncPidError = 45,             // コマンドresponse.pidが間違っていますよ
        // 非同期コマンドだった場合、下流はこのエラーコードを
        // response.pidもコマンドもそのままでリプライする
        RemoteTargetNotSupport = 46,    // コマンド実行できません

        /////////// Busyな状態 ///////////
        AsyncCmdBusy = 50,              // 対象ノードの非同期コマンドが処理中のため、受付不可
        Obsolute__AsyncPidError = 51,
        /// <summary>
        /// CmdTempUnacceptable, AsyncResultTimeout and AsyncCmdBusy are temporary errors for
        /// MiraRiaResultParser, but value 51 is not.
        /// </summary>
        CmdTempUnacceptable = 52,       // 対象ノードが何らかの理由により現在コマンドを実行できません
        AsyncResultTimeout = 53,        // レスポンスPIDのレコードがWaitQueueから消されてしまった

        /////////// ファイル操作 ///////////
        FileNotFound = 60,              // ファイルがない
        StorageDeviceNotReady = 61,     // 対象機器でストレージデバイスが未挿入
        FileSizeLimitExceed = 62,       // プログラムの容量制限を超えている
        PermissionDenied = 63,          // プログラムを実行するユーザーに対象ファイルへの書込み権限がない
        GeneralFileIoError = 64,        // その他のファイル操作に関するエラー
        NotEnoughDiskSpace = 65,        // target側の空き容量が足りない

        InternalServerError = 80,       // REST/WUI IF 内部エラー 500
        RejectedByUser = 81,            // ユーザーによって許可されなかった


        ///////// HTTPのステータスコード //////////
        HttpOk = 200,
        /// <summary>
        /// These share their numbers with the standard HTTP status codes. Even HttpOk (200) is an
        /// error under IsErrorCode, because only 20, 21, 30 and 31 are not.
        /// </summary>
        HttpCreated = 201,
        HttpAccepted = 202,
        HttpNoContent = 204,
        HttpMultipleChoices = 300,
        HttpMovedPermanently = 301,     // キャッシュのError
        HttpMovedTemporarily = 302,     // キャッシュのError
        HttpNotModified = 304,          // キャッシュ更新
        HttpBadRequest = 400,
        HttpUnauthorized = 401,
        HttpPaymentRequired = 402,
        HttpForbidden = 403,
        HttpNotFound = 404,
        HttpPreconditionFailed = 412,
        HttpInternalServerError = 500,
        HttpNotImplemented = 501,
        HttpBadGateway = 502,
        HttpServiceUnavailable = 503,

        /////////// C#WebClientの返り値(トランスポート層)//////////
        NameResolutionFailure = 901,
        ConnectFailure = 902,
        ReceiveFailure = 903,
        SendFailure = 904,
        PipelineFailure = 905,
        RequestCanceled = 906,
        ProtocolError = 907,
        ConnectionClosed = 908,
        TrustFailure = 909,
        SecureChannelFailure = 910,
        ServerProtocolViolation = 911,
        KeepAliveFailure = 912,
        Pending = 913,
        Timeout = 914,
        ProxyNameResolutionFailure = 915,
        UnknownError = 916, //Unknownは他と被るためエラー

        /////////// C# WebClient または Sxrpcで個別対応のためのもの //////////
        MessageLengthLimitExceeded = 917,
        CacheEntryNotFound = 918,
        RequestProhibitedByCachePolicy = 919,
        RequestProhibitedByProxy = 920,

        /// <summary>
        /// Although listed last, these take numbers below 40. NoRouteToHost (11) is one of the
        /// temporary errors.
        /// </summary>
        NoRouteToHost = 11,
        Canceled = 12,
        InternalSchedulerError = 13,
        LocalFileIOError = 14,
        MultipleResult = 32,        // マルチキャストでの結果
    }
}
