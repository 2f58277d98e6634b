/*
 * Hands out increasing element ids from one shared static counter. TPieceSet pairs a liquid
 * T-piece and a gas T-piece with an element id.
 */
using System;
using System.Linq;

namespace Misaro.Data.Helpers
{
  internal class ElementUidHelper
  {
    private static uint _lastUid;

    public static uint GetNextUid()
    {
      return ++_lastUid;
    }

    /// <summary>
    /// Keeping the maximum makes later ids exceed any registered one: after RegisterUid(5),
    /// GetNextUid returns 6.
    /// </summary>
    public static void RegisterUid(uint uid)
    {
      _lastUid = Math.Max(uid, _lastUid);
    }

    public static void Reset()
    {
      _lastUid = 0;
    }
  }

  public struct TPieceSet
  {
    private uint _elementUid;

    public uint ElementUid { get { return _elementUid; } }
    public TPiece TPieceLiquid { get; }
    public TPiece TPieceGas { get; }
    public bool IsEmpty { get { return TPieceLiquid == null || TPieceGas == null; } }
    public TPieceSharedData Data { get { return TPieceLiquid?.UnitData ?? TPieceSharedData.AllTpieces.FirstOrDefault(); } }
    /// <summary>
    /// A default struct has null T-pieces, so Empty reports IsEmpty, and its Data falls back to the
    /// first shared T-piece data.
    /// </summary>
    public static TPieceSet Empty { get { return new TPieceSet(); } }

    public TPieceSet(TPiece tpLiquid, TPiece tpGas, uint elementUid)
    {
      if (tpLiquid == null || tpGas == null)
        throw new ArgumentNullException();

      TPieceLiquid = tpLiquid;
      TPieceGas = tpGas;
      _elementUid = elementUid;
    }
  }
}
