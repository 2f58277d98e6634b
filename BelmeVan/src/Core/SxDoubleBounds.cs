namespace BelmeVan.Core
{
    using System;

    ///<summary>
    /// Class that defines ranges of doubles that have a minimum and a maximum.
    /// All values inside that range (inclusive boundaries) belong to the bounds.
    ///</summary>
    public class SxDoubleBounds
    {
        #region Variables
        /// <summary>
        /// Inclusive range; the setters keep Min &lt;= Max by ignoring any value that would break
        /// it.
        /// </summary>
        private Double _min;
        private Double _max;
        #endregion

        #region Properties
public Double Min
{
    get { return _min; }
    set
    {
        // A rejected value is dropped silently, so to widen in one direction set the bound that
        // moves outward first.
        if (value <= _max)
        {
            _min = value;
        }
    }
}
public Double Max
{
    get { return _max; }
    set
    {
        if (value >= _min)
        {
            _max = value;
        }
    }
}
        #endregion

        #region Constructors
        public SxDoubleBounds(Double min, Double max)
        {
            // If min > max both stay at 0, giving the range [0,0].
            if (min <= max)
            {
                _min = min;
                _max = max;
            }
        }
        #endregion

        #region Additional Methods
        public override String ToString()
        {
            return String.Format("[{0},{1}]", this.Min, this.Max);
        }
        #endregion
    }

}
