/*
 * Builds the packet listener in up to three tries. It tries the service-backed listener first,
 * then starts the service launcher and tries the same listener again with 2000 in place of 100,
 * and finally falls back to a listener on its own UDP socket. OK or FinderAgentBusy on the first
 * try is returned at once, and the out parameter refers to whichever listener made the last
 * attempt.
 */
namespace TelleVex
{
    public class InformationPacketListenerFactory
    {
        private InformationPacketListenerFactory() { }

        /// <summary>
        /// 待ち受けサーバー機能を構築し、可能であれば開始までおこなう
        /// </summary>
        /// <param name="myInfoPacketListener">確保された待ち受けサーバー機能へのインスタンス参照が格納される</param>
        /// <returns></returns>
        public static InformationPacketListenerResult CreateStartedListener(out InformationPacketListener myInfoPacketListener)
        {
            // 仮想待機サーバー
            myInfoPacketListener = new InformationPacketServiceListener();

            var result = ((InformationPacketServiceListener)myInfoPacketListener).StartListen(100);
            if (result == InformationPacketListenerResult.OK || result == InformationPacketListenerResult.FinderAgentBusy)
                return result;

            // 共有権が取れなかったので、サービスランチャーを起動して再挑戦する
            // 再挑戦しても取れなかったら、かっこ悪いけど rawUdpで掴む
            if (UdpServiceLuncher.Start())
            {
                result = ((InformationPacketServiceListener)myInfoPacketListener).StartListen(2000);

                // Any other result of the retry, FinderAgentBusy included, falls through to the
                // UDP listener.
                if (result == InformationPacketListenerResult.OK)
                    return InformationPacketListenerResult.OK;
            }

            // サービスで待ち受けできないので、自身のソケットで受ける
            myInfoPacketListener = new InformationPacketUdpListener();

            return myInfoPacketListener.StartListen();
        }
    }
}
