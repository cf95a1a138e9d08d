/*
 * Translates between device-type flag combinations and the NodeType enumeration, renders a service
 * bitmap as a short slash-separated tag, and holds a video resolution that packs into one 32-bit
 * word. The two NodeType conversions mirror each other over the same seven combinations, so each
 * named type survives a round trip. ResolutionInfo uses its packed word as the single basis for
 * equality and hashing.
 */
using System;

namespace TelleVex
{
  public class NodeTypeConverter
  {
    /// <summary>
    /// Matches the whole bitmap exactly, not bit by bit: Coordinator|Device|Bridge gives BX, but
    /// Coordinator|Device, or any combination with an extra bit, falls through to Unknown.
    /// </summary>
    public static NodeType NodeTypeBitmapToNodeType(NodeTypeBitmap bm)
    {
      if (bm == NodeTypeBitmap.Coordinator)
      {
        return NodeType.TX;
      }
      else if (bm == NodeTypeBitmap.Device)
      {
        return NodeType.RX;
      }
      else if (bm == (NodeTypeBitmap.Device | NodeTypeBitmap.Bridge))
      {
        return NodeType.BR;
      }
      else if (bm == (NodeTypeBitmap.Coordinator | NodeTypeBitmap.Agent))
      {
        return NodeType.Agent;
      }
      else if (bm == (NodeTypeBitmap.Coordinator | NodeTypeBitmap.Device | NodeTypeBitmap.Bridge))
      {
        return NodeType.BX;
      }
      else if (bm == (NodeTypeBitmap.Coordinator | NodeTypeBitmap.Software))
      {
        return NodeType.SoftTx;
      }
      else if (bm == (NodeTypeBitmap.Software))
      {
        return NodeType.Software;
      }
      else
      {
        return NodeType.Unknown;
      }
    }

    public static NodeTypeBitmap NodeTypeToNodeTypeBitmap(NodeType nt)
    {
      switch (nt)
      {
        case NodeType.TX:
          return NodeTypeBitmap.Coordinator;
        case NodeType.RX:
          return NodeTypeBitmap.Device;
        case NodeType.BR:
          return NodeTypeBitmap.Device | NodeTypeBitmap.Bridge;
        case NodeType.Agent:
          return NodeTypeBitmap.Coordinator | NodeTypeBitmap.Agent;
        case NodeType.BX:
          return NodeTypeBitmap.Coordinator | NodeTypeBitmap.Device | NodeTypeBitmap.Bridge;
        case NodeType.Software:
          return NodeTypeBitmap.Software;
        case NodeType.SoftTx:
          return NodeTypeBitmap.Coordinator | NodeTypeBitmap.Software;
        // Any NodeType outside the seven cases, NodeType.Unknown included, maps to
        // NodeTypeBitmap.Unknown.
        default:
          return NodeTypeBitmap.Unknown;
      }
    }
  }

  public class ServiceNameConverter
  {
    /// <summary>
    /// Letters are appended in the fixed order V, A, D, with a slash only before a letter that
    /// follows another; Video|Data gives "V/D", and a bitmap with none of the three bits gives an
    /// empty string.
    /// </summary>
    public static string BitmapToString(ServiceBitmap bmp)
    {
      string outstr = "";
      if ((bmp & ServiceBitmap.Video) != 0)
      {
        outstr += "V";
      }
      if ((bmp & ServiceBitmap.Audio) != 0)
      {
        if (outstr.Length > 0)
        {
          outstr += "/";
        }
        outstr += "A";
      }
      if ((bmp & ServiceBitmap.Data) != 0)
      {
        if (outstr.Length > 0)
        {
          outstr += "/";
        }
        outstr += "D";
      }
      return outstr;
    }
  }

  public class ResolutionInfo
  {
    public UInt32 HPixel;
    public UInt32 VPixel;
    public Boolean Interlace;

    public ResolutionInfo()
    {
      HPixel = 0;
      VPixel = 0;
      Interlace = false;
    }

    public ResolutionInfo(UInt32 h, UInt32 v)
    {
      HPixel = h;
      VPixel = v;
      Interlace = false;
    }

    public ResolutionInfo(UInt32 h, UInt32 v, Boolean i)
    {
      HPixel = h;
      VPixel = v;
      Interlace = i;
    }

    public ResolutionInfo(UInt32 dw)
    {
      ConvertFromDword(dw);
    }

    /// <summary>
    /// Bit 31 is the interlace flag, bits 0-10 the vertical size and bits 16-26 the horizontal
    /// size; all other bits are ignored.
    /// </summary>
    public void ConvertFromDword(UInt32 dw)
    {
      if ((dw & 0x80000000u) == 0)
      {
        Interlace = false;
      }
      else
      {
        Interlace = true;
      }

      VPixel = dw & 0x7ffu;
      HPixel = (dw >> 16) & 0x7ffu;
    }

    public override string ToString()
    {
      // A zero in either size gives "---"; otherwise the result looks like "1920x1080", with "i"
      // appended when interlaced.
      if (HPixel > 0 && VPixel > 0)
      {
        string s = string.Format("{0}x{1}", HPixel, VPixel);
        if (Interlace)
        {
          s += "i";
        }
        return s;
      }
      else
      {
        return "---";
      }
    }

    /// <summary>
    /// Inverse of ConvertFromDword. Example: 1920x1080 interlaced packs as 0x80000000 | (1920
    /// &lt;&lt; 16) | 1080 = 0x87800438. Sizes above 2047 lose their upper bits, so 3840 is stored
    /// as 1792.
    /// </summary>
    public UInt32 ConvertToDword()
    {
      UInt32 ret = 0;

      if (Interlace)
      {
        ret |= 0x80000000u;
      }
      ret |= VPixel & 0x7ffu;
      ret |= (HPixel & 0x7ffu) << 16;

      return ret;
    }

    /// <summary>
    /// Compares packed words, so two instances count as equal when they differ only in bits that
    /// packing drops.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (!(obj is ResolutionInfo))
      {
        return false;
      }

      if (((ResolutionInfo)obj).ConvertToDword() != ConvertToDword())
      {
        return false;
      }

      return true;
    }

    public override int GetHashCode() 
    {
      return (int)ConvertToDword();
    }

  }
}
