namespace TelleVex
{
    /// <summary>
    /// SXRPC内部で使われるコマンドコード。1-255の範囲で自由に選択可能
    /// val0-val2の割当は MSB val0 > val1 > val2 LSB の順で用いられる
    /// 一つのValを入力して2つ以上の項目を勘案して結果を取得するものが入っていることに注意する
    /// </summary>
    public enum MiraRiaCommand
    {
        /// <summary>
        /// Codes must stay within 1–255 as the summary states, with 0 reserved for Unknown. Each
        /// code must be unique, so check for gaps and reuse before adding one.
        /// </summary>
        Unknown = 0x00,                // 不明なコマンド
        GetNodeList = 0x01,            // ノードリストの取得
        GetNodeStatus = 0x02,          // ノード状態の取得 Val2=パスID
        GetLatestNodeStatus = 0x03,    // DISCOVER FROM MY ADDRESS! Val2=パスID
        GetConfigList = 0x04,          // コンフィギュレーションリストの取得
        GetConfigData = 0x05,          // コンフィグ値の取得
        SetConfigData = 0x06,          // コンフィグ値の設定
        UploadFile = 0x07,             // ファイルのアップロード /val2 を長さと期待する
        RestartSystem = 0x08,          // リスタート!! Val0 : 1=Timer, 2=ImmediateWithoutFileClose, 3=Immediate, 4=Immediate reserved request, 5=Schedule
        FactoryDefault = 0x09,         // Factory Defaultに戻します!! Val0 : ResetNetwork 0x0001, ResetDatetime 0x0002

        /// <summary>
        /// Val0 is the most significant field and Val2 the least, per the summary.
        /// </summary>
        VideoControl = 0x0A,           // （リモートアクセス用）ビデオのコントロール変数を設定大別                 Val0 = (non log), Val1 = (subcommand) Val2= (value)
        GetAsyncResult = 0x0B,         // 非同期要求の結果取得

        GetProtocolVersion = 0x0C,     // Protocolのメジャーとマイナーバージョンの取得

        BasicAuthorization = 0x0D,     // BASIC認証　 Message Body  = Username(8)	Password(8)

        GalredexSetIpAddress = 0x0E,        // IPアドレス変更要求を大量に処理する Val0 = select table to write
        SetIpAddress = 0x0F,           // IPアドレスの変更
        SetHostname = 0x10,            // ホスト名の変更

        GetFileList = 0x11,            // ファイル情報（名前、作成日、バージョンなど）の一斉取得
        ReadFile = 0x12,               // 指定ファイルの情報を取得する
        WriteFile = 0x13,              // ファイル情報を指定して、その名前のファイルのデータを作成もしくは更新する
        DeleteFile = 0x14,             // ファイルを削除する
        MoveFile = 0x15,               // ファイルの移動もしくはリネーム

        UploadFirmware = 0x16,          // ファームウェアのアップロードコマンド

        CommitFirmware = 0x17,          // ファームウェアのアップデート開始コマンド

        /// <summary>
        /// 0x18 is not assigned, so CreateDirectory is 0x19.
        /// </summary>
        CreateDirectory = 0x19,        // ディレクトリ操作

        GetStorageInfo = 0x1A,           // DFコマンド

        /// <summary>
        /// These two codes have no note, and their values are 0x1B and 0x1C.
        /// </summary>
        WriteAllFile = 0x1B,
        ReadAllFile = 0x1C,

        SetTimeInfoPacket = 0x1D,           // 時刻情報の強制更新

        AVControl = 0x1E,
        STBControl = 0x1F,
        LEDControl = 0x20,

        SetSystemTime = 0x21,           // システム時刻強制変更の要求

        CECControl = 0x22,

        /// <summary>
        /// データ送信開始
        /// </summary>
        BeginTransferContents = 0x23,
        
        /// <summary>
        /// データ送信終了
        /// </summary>
        EndTransferContents = 0x24,

        /// <summary>
        /// Targetのファイルのハッシュ値を返す
        /// </summary>
        GetFileHash = 0x25,

        DeleteNode = 0x26,
        SetNodeSource = 0x27,
    }
}
