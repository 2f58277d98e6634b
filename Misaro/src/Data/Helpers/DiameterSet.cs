namespace Misaro.Data.Helpers
{
  /// <summary>
  /// Value type: assigning or passing a set copies it.
  /// </summary>
  public struct DiameterSet
  {
    /// <summary>
    /// The default set: all diameters 0 and the default PipeSystemType, so IsEmpty is true. Sets
    /// filled with -1 are not IsEmpty.
    /// </summary>
    public static readonly DiameterSet Empty;

    /// <summary>
    /// Gets or sets the diameter;
    /// </summary>
    public int DiameterLiquid { get; set; }

    /// <summary>
    /// Gets or sets the diameter gas low of that pipe.
    /// </summary>
    public int DiameterGasLow { get; set; }

    /// <summary>
    /// Gets or sets the diameter gas high of that pipe.
    /// </summary>
    public int DiameterGasHigh { get; set; }

    public PipeSystemType PipeSystemType { get; set; }

    /// <summary>
    /// Indicates, if the diameters are empty or have a value.
    /// </summary>
    public bool IsEmpty { get { return (DiameterLiquid == 0) && (DiameterGasLow == 0); } }

    /// <summary>
    /// Initialize a new instance of the <see cref="DiameterSet"/> struct.
    /// </summary>
    /// <param name="dLiquid">The diameter liquid.</param>
    /// <param name="dGasLow">The diameter gas.</param>
    public DiameterSet(int dLiquid, int dGasLow)
    {
      DiameterLiquid = dLiquid;
      DiameterGasLow = dGasLow;
      // -1 marks that there is no gas high pipe.
      DiameterGasHigh = -1;
      PipeSystemType = Data.PipeSystemType.Refrigerant;
    }

    /// <summary>
    /// Initialize a new instance of the <see cref="DiameterSet"/> struct.
    /// </summary>
    /// <param name="dLiquid">The diameter liquid.</param>
    /// <param name="dGasLow">The diameter gas.</param>
    /// <param name="dGasHigh">The diameter gas high.</param>
    public DiameterSet(int dLiquid, int dGasLow, int dGasHigh)
    {
      DiameterLiquid = dLiquid;
      DiameterGasLow = dGasLow;
      DiameterGasHigh = dGasHigh;
      PipeSystemType = Data.PipeSystemType.Refrigerant;
    }

    /// <summary>
    /// Initialize a new instance of the <see cref="DiameterSet"/> struct with a given pipe system type.
    /// </summary>
    /// <param name="dLiquid">The diameter liquid.</param>
    /// <param name="dGasLow">The diameter gas.</param>
    /// <param name="dGasHigh">The diameter gas high.</param>
    /// <param name="pipeSystemType">The pipe system type.</param>
    public DiameterSet(int dLiquid, int dGasLow, int dGasHigh, PipeSystemType pipeSystemType)
    {
      DiameterLiquid = dLiquid;
      DiameterGasLow = dGasLow;
      DiameterGasHigh = dGasHigh;
      PipeSystemType = pipeSystemType;
    }

    /// <summary>
    /// Creates the pipe dimension from CalculationData
    /// </summary>
    /// <param name="cd">The calculation data.</param>
    /// <param name="ignoreGasHigh">if set to <c>true</c> [ignore gas high].</param>
    public static DiameterSet FromCapacityCode(CalculationData cd, bool ignoreGasHigh = false)
    {
      // The object initializer leaves PipeSystemType at its default value instead of setting
      // Refrigerant.
      var ds = new DiameterSet()
      {
        DiameterLiquid = PipeData.GetDiameterLiquidBetweenBranches(cd.TotalCapacityCode),
        DiameterGasLow = PipeData.GetDiameterGasBetweenBranches(cd.TotalCapacityCode)
      };
      // Gas high mirrors gas low unless it is ignored, in which case it is -1.
      ds.DiameterGasHigh = ignoreGasHigh ? -1 : ds.DiameterGasLow;
      return ds;
    }

    /// <summary>
    /// True when at least one diameter is larger and none is smaller. For example, (12, 16, -1)
    /// &gt; (10, 16, -1), but (12, 16, -1) and (10, 18, -1) are neither &gt; nor &lt;.
    /// </summary>
    public static bool operator >(DiameterSet d1, DiameterSet d2)
    {
      return (d1.DiameterLiquid > d2.DiameterLiquid) && (d1.DiameterGasLow >= d2.DiameterGasLow) && (d1.DiameterGasHigh >= d2.DiameterGasHigh)
        || (d1.DiameterGasLow > d2.DiameterGasLow) && (d1.DiameterLiquid >= d2.DiameterLiquid) && (d1.DiameterGasHigh >= d2.DiameterGasHigh)
        || (d1.DiameterGasHigh > d2.DiameterGasHigh) && (d1.DiameterGasLow >= d2.DiameterGasLow) && (d1.DiameterLiquid >= d2.DiameterLiquid);
    }

    public static bool operator <(DiameterSet d1, DiameterSet d2)
    {
      return (d1.DiameterLiquid < d2.DiameterLiquid) && (d1.DiameterGasLow <= d2.DiameterGasLow) && (d1.DiameterGasHigh <= d2.DiameterGasHigh)
        || (d1.DiameterGasLow < d2.DiameterGasLow) && (d1.DiameterLiquid <= d2.DiameterLiquid) && (d1.DiameterGasHigh <= d2.DiameterGasHigh)
        || (d1.DiameterGasHigh < d2.DiameterGasHigh) && (d1.DiameterGasLow <= d2.DiameterGasLow) && (d1.DiameterLiquid <= d2.DiameterLiquid);
    }
  }
}
