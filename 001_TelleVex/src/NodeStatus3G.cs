/*
 * Turns a raw 32-bit status word into a node type, node status and video status, taking the type
 * from its flag bits and the two statuses from a four-bit subcode.
 */
namespace TelleVex
{
  //
  // 3G-SDI status
  public class NodeStatus3G
  {
    protected NodeStatus3GBitmap Status3G;

    public NodeStatus NodeStatus4G;
    public VideoStatusBitmap VideoStatus4G;
    public NodeType NodeType4G;

    public NodeStatus3G()
    {
      Status3G = (NodeStatus3GBitmap)0;
      NodeStatus4G = 0;
      VideoStatus4G = 0;
      NodeType4G = NodeType.Unknown;
    }

    public NodeStatus3G(uint ns)
    {
      Status3G = (NodeStatus3GBitmap)ns;

      // Bridge is tested first, so a word with both Bridge and Coordinator bits gives BR; neither
      // bit gives RX.
      if ((Status3G & NodeStatus3GBitmap.Bridge) != 0)
      {
        NodeType4G = NodeType.BR;
      }
      else if ((Status3G & NodeStatus3GBitmap.Coordinator) != 0)
      {
        NodeType4G = NodeType.TX;
      }
      else
      {
        NodeType4G = NodeType.RX;
      }

      VideoStatus4G = 0;
      NodeStatus4G = 0;
      // The subcode is bits 23-26 of the word.
      ConvertNodeStatus3Gsub((NodeStatus3Gsubcode)((ns >> 23) & 0xfu));
    }

    /// <summary>
    /// Each matching subcode sets one field and returns; NoRtpConnection sets a video status only
    /// for TX, and other subcodes leave the fields unchanged.
    /// </summary>
    public void ConvertNodeStatus3Gsub(NodeStatus3Gsubcode status3gs)
    {
      if (status3gs == NodeStatus3Gsubcode.Restarting)
      {
        NodeStatus4G = NodeStatus.Restarting;
        return;
      }

      if (status3gs == NodeStatus3Gsubcode.Maintenance)
      {
        VideoStatus4G = VideoStatusBitmap.MaintenanceMode;
        return;
      }

      if (status3gs == NodeStatus3Gsubcode.Running)
      {
        VideoStatus4G = VideoStatusBitmap.InputDetected | VideoStatusBitmap.Output;
        return;
      }

      if (status3gs == NodeStatus3Gsubcode.NoRtpConnection)
      {
        if (NodeType4G == NodeType.TX)
          VideoStatus4G = VideoStatusBitmap.Unknown3gdata;
      }
    }
  }
}
