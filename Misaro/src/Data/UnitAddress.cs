/*
 * Assigns and tracks numeric bus addresses for units, keeping one static registry of every
 * registered UnitAddress, grouped by LesSeries and filtered by control system id. A new instance
 * takes a preferred number or the lowest free number in the inclusive range that LesAddressLookup
 * gives for its AddressType, then registers itself. The Address setter ignores numbers that are
 * out of range or already taken; in expert mode it instead swaps numbers with the unit that holds
 * the one requested. ResetAddresses empties the registry and starts a new session, and Dispose
 * removes a single unit from it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Misaro.Core;

namespace Misaro.Data {

    public class UnitAddress : IDisposable, INotifyPropertyChanged {

        #region static members

        /// <summary>
        /// Live lists per series; an entry is added by the constructor and removed by Dispose or by
        /// ResetAddresses.
        /// </summary>
        private static readonly Dictionary<LesSeries, List<UnitAddress>> _allAddresses = new Dictionary<LesSeries, List<UnitAddress>>();
        /// <summary>
        /// Stamped into each instance and raised by ResetAddresses, so the finalizer can tell units
        /// made before the last reset.
        /// </summary>
        private static uint _currentSession = 1;

        #endregion

        private bool _disposed;
        private readonly uint _session;
        /// <summary>
        /// While true, this unit's number is ignored in collision checks, any in-range number is
        /// accepted and the setter does no swap.
        /// </summary>
        public bool SwappingMode;
        private UInt32 _address;

        /// <summary>
        /// Lets 0 pass IsAllowedAddress even though no range in LesAddressLookup starts at 0.
        /// </summary>
        public bool CanBeZero;

        public uint ControlSystemId { get; set; }

        /// <summary>
        /// Both bounds are read from LesAddressLookup on each access, so they follow AddressType.
        /// </summary>
        public uint MaxAddress { get => LesAddressLookup.Ranges[AddressType].Item2; }
        public uint MinAddress { get => LesAddressLookup.Ranges[AddressType].Item1; }
        public AddressType AddressType { get; private set; }

        public UInt32 Address {
            get { return _address; }
            set {
                // A value that fails the check is dropped silently: the field stays as it was and
                // no event is raised.
                if( IsAllowedAddress( value ) ) {
                    // In expert mode, taking a number held by another unit becomes a swap;
                    // SwapAddress then sets this unit's number itself, so the plain assignment
                    // below is skipped.
                    if( PlanManager.Instance.ExpertMode && !SwappingMode && SwapAddress( value ) ) {
                        return;
                    }
                    _address = value;
                    OnPropertyChanged( "Address" );
                }
            }
        }

        public bool IsEmpty {
            // 0 means no address has been given.
            get { return _address == 0; }
        }

        public LesSeries LesSeries { get; }

        public bool IsChangableByUser { get; set; }

        /// <summary>
        ///   Gets all <see cref="UnitAddress"/> of a defined type of <see cref="LesSeries"/>, bus (<see cref="ControlSystemId"/>) 
        /// </summary>
        public static IEnumerable<UnitAddress> GetAll( uint controlSystemId, LesSeries series ) {
            List<UnitAddress> all;
            if( _allAddresses.TryGetValue( series, out all ) ) {
                // The filter is deferred over the live list, so later bus changes or additions
                // show up on enumeration; callers take ToList to get a snapshot.
                return all.Where( a => a.ControlSystemId == controlSystemId );
            }
            return Enumerable.Empty<UnitAddress>();
        }

        public static IEnumerable<UnitAddress> GetAll( uint controlSystemId ) {
            // Walks every series in dictionary order and yields only units on the given bus.
            foreach( var allAddressesOfSeriesr in _allAddresses ) {
                foreach( var address in allAddressesOfSeriesr.Value.Where( a => a.ControlSystemId == controlSystemId ) ) {
                    yield return address;
                }
            }
        }

        /// <summary>
        ///   internal function to get all unitaddresses independant of control system
        /// </summary>
        static List<UnitAddress> GetAllInternal( LesSeries series ) {
            List<UnitAddress> all;
            if( _allAddresses.TryGetValue( series, out all ) ) {
                return all;
            }
            // Returns the live list itself, not a filtered copy, so Dispose can remove from it.
            return null;
        }

        public UnitAddress( uint controlSystem, LesSeries series, AddressType addressType, bool canBeZero, uint? preferredAddress = null ) {
            _session = _currentSession;
            AddressType = addressType;
            ControlSystemId = controlSystem;
            LesSeries = series;
            CanBeZero = canBeZero;
            // Address is set before AddAddress so the lookup does not see this unit. If no number
            // is free, GetNextAllowedAddress returns 0, which equals the current field and so is
            // accepted.
            Address = GetNextAllowedAddress( preferredAddress );
            AddAddress( series, this );
        }

        /// <summary>
        /// No zero address and no preferred number.
        /// </summary>
        public UnitAddress( uint controlSystem, LesSeries series, AddressType addressType ) : this( controlSystem, series, addressType, false ) { }

        public static bool CanCreate( uint controlSystem, LesSeries series, uint minAddress, UInt32 maxAddress ) {
            uint unused;
            // Reports only whether a number between the given bounds is free on that bus and
            // series; the number found is discarded.
            return GetNextAllowedAddress( controlSystem, series, minAddress, maxAddress, out unused );
        }

        /// <summary>
        ///   Reset all addresses,
        /// </summary>
        public static void ResetAddresses() {
            // Existing instances keep their numbers but no longer appear in any lookup or block
            // any number.
            _allAddresses.Clear();
            _currentSession++;
        }


        private void AddAddress( LesSeries series, UnitAddress address ) {
            List<UnitAddress> all;
            if( _allAddresses.TryGetValue( series, out all ) ) {
                all.Add( address );
            }
            else {
                _allAddresses[series] = new List<UnitAddress>( new[] { address } );
            }
        }

        /// <summary>
        /// Example: an Indoor unit (range 1 to 50) on a bus where non-swapping units hold 1 and 2
        /// gets 3; a full range gives 0. The preferred number wins whenever IsAllowedAddress
        /// accepts it.
        /// </summary>
        public uint GetNextAllowedAddress( uint? preferredAddress = null ) {
            var allCountDevices = GetAll( ControlSystemId, LesSeries ).ToList();
            if( preferredAddress != null && IsAllowedAddress( preferredAddress.Value ) ) {
                return preferredAddress.Value;
            }
            for( uint newAdr = MinAddress; newAdr <= MaxAddress; newAdr++ ) {
                // Units in SwappingMode do not block a number here.
                if( !allCountDevices.Any( a => a.Address == newAdr && !a.SwappingMode ) ) {
                    return newAdr;
                }
            }
            return 0;
        }

        private static bool GetNextAllowedAddress( uint controlSystem, LesSeries series, uint minAddress, uint maxAddress, out uint result ) {
            var allCountDevices = GetAll( controlSystem, series ).ToList();
            // Same scan as the instance overload, but with explicit bounds and no preferred
            // number.
            for( uint newAdr = minAddress; newAdr <= maxAddress; newAdr++ ) {
                if( !allCountDevices.Any( a => a.Address == newAdr && !a.SwappingMode ) ) {
                    result = newAdr;
                    return true;
                }
            }
            result = 0;
            return false;
        }

        public IEnumerable<UInt32> GetTotalRange() {
            // Inclusive, e.g. Indoor yields 1 through 50.
            for( uint newAdr = MinAddress; newAdr <= MaxAddress; newAdr++ ) {
                yield return newAdr;
            }
        }

        public bool IsAllowedAddress( uint address ) {
            // Keeping the current number is always allowed, which also lets an empty unit stay at
            // 0.
            if( address == Address || ( CanBeZero && address == 0 ) ) {
                return true;
            }
            if( address < MinAddress || address > MaxAddress ) {
                return false;
            }
            // Expert or swapping mode skips the collision test, since a clash is then resolved by
            // a swap.
            if( SwappingMode || PlanManager.Instance.ExpertMode ) {
                return true;
            }
            // Collisions are checked across every AddressType of the same bus and series, not just
            // this unit's own range.
            var allCountDevices = GetAll( ControlSystemId, LesSeries ).ToList();
            return !allCountDevices.Any( a => a.Address == address && !a.SwappingMode );
        }

        public bool IsAllowedAddress( string address ) {
            uint result;
            // Text that is not a plain unsigned integer is rejected before any range check.
            return UInt32.TryParse( address, out result ) && IsAllowedAddress( result );
        }

        public bool IsAllowedAddress( uint tensDigit, uint onesDigit ) {
            // Example: digits 4 and 7 test address 47.
            return IsAllowedAddress( GetAddressFromParts( 0, tensDigit, onesDigit ) );
        }

        public bool IsAllowedAddress( uint hundredsDigit, uint tensDigit, uint onesDigit ) {
            return IsAllowedAddress( GetAddressFromParts( hundredsDigit, tensDigit, onesDigit ) );
        }

        public void FromParts( uint tensDigit, uint onesDigit ) {
            Address = GetAddressFromParts( 0, tensDigit, onesDigit );
        }

        public void FromParts( uint hundredsDigit, uint tensDigit, uint onesDigit ) {
            Address = GetAddressFromParts( hundredsDigit, tensDigit, onesDigit );
        }

        public void SetOrSwapAddress( uint address ) {
            var allCount = GetAll( ControlSystemId, LesSeries ).ToList();
            // A number nobody holds goes through the normal setter checks; a number held by
            // another unit is swapped even outside expert mode.
            if( allCount.All( a => a.Address != address ) ) {
                Address = address;
                return;
            }
            if( Address != address ) {
                SwapAddress( address );
            }
        }

        /// <summary>
        /// Both units are put in SwappingMode so their setters accept the exchange and do not swap
        /// again; their earlier flags are restored afterwards. The loop returns after the first
        /// match.
        /// </summary>
        protected bool SwapAddress( uint address ) {
            foreach( var other in GetAll( ControlSystemId, LesSeries ).Where( t => t.Address == address ) ) {
                bool otherSwappingMode = other.SwappingMode;
                bool thisSwappingMode = SwappingMode;
                other.SwappingMode = true;
                SwappingMode = true;
                other.Address = Address;
                // This unit takes the new number only if the other unit's setter accepted the old
                // one; true is returned once a holder has been found.
                if( other.Address == Address ) {
                    Address = address;
                }
                other.SwappingMode = otherSwappingMode;
                SwappingMode = thisSwappingMode;
                return true;
            }
            return false;
        }

        public void SetEmpty() {
            // Writes the field directly, skipping range and CanBeZero checks.
            _address = 0;
            OnPropertyChanged( "Address" );
        }

        public void AutoSetValidAddress() {
            if( IsEmpty ) {
                // Called only while empty, so this unit's own 0 never blocks a number in the scan.
                Address = GetNextAllowedAddress();
            }
        }

        public UInt32 GetHundredsDigit() {
            // Takes the last digit of Address / 100, e.g. 157 gives 1 and 1234 gives 2.
            return Address >= 100 ? GetLastDigit( Convert.ToUInt32( Math.Floor( Address / 100.0 ) ) ) : 0;
        }

        public UInt32 GetTensDigit() {
            // E.g. 157 gives 15 and so 5; below 10 the result is 0.
            return Address >= 10 ? GetLastDigit( Convert.ToUInt32( Math.Floor( Address / 10.0 ) ) ) : 0;
        }

        public UInt32 GetOnesDigit() {
            return GetLastDigit( Address );
        }

        private UInt32 GetLastDigit( uint num ) {
            string numStr = num.ToString( CultureInfo.InvariantCulture );
            // A uint always prints at least one digit, so the 0 branch is never taken.
            return numStr.Length > 0 ? UInt32.Parse( numStr[numStr.Length - 1].ToString( CultureInfo.InvariantCulture ) ) : 0;
        }

        public static UInt32 GetAddressFromParts( uint hundredsDigit, uint tensDigit, uint onesDigit ) {
            // Digits are not range-checked, e.g. (1, 12, 3) gives 100 + 120 + 3 = 223.
            return ( 100 * hundredsDigit ) + ( 10 * tensDigit ) + onesDigit;
        }

        public static UInt32 GetAddressFromParts( uint hundredsDigit, uint tensDigit ) {
            // The first argument becomes the tens digit and the second the ones, e.g. (4, 7) gives
            // 47.
            return GetAddressFromParts( 0, hundredsDigit, tensDigit );
        }

        public Boolean SetAddress( string address ) {
            uint addressInt;
            if( UInt32.TryParse( address, out addressInt ) && IsAllowedAddress( addressInt ) ) {
                // Returns true once the checks pass, even if expert mode turns the assignment into
                // a swap.
                Address = addressInt;
                return true;
            }
            return false;
        }

        public void Dispose() {
            if( !_disposed ) {
                try {
                    // Only the list for this unit's series is searched; the bus does not matter
                    // here.
                    var all = GetAllInternal( LesSeries );
                    if( all != null && all.Contains( this ) ) {
                        all.Remove( this );
                    }
                } finally {
                    // Set in finally so a failed removal is not retried.
                    _disposed = true;
                    GC.SuppressFinalize( this );
                }
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged( string propertyName ) {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        #endregion

        ~UnitAddress() {
            // After a reset the unit is no longer in the registry, so only units from the current
            // session run Dispose.
            if( _session == _currentSession ) {
                Dispose();
            }
        }

        /// <summary>
        /// Numbers come from the range of the given type, looked up on the given bus and series,
        /// returned lowest first.
        /// </summary>
        static IEnumerable<uint> GetFreeAddressesOfRange( uint controlSystemId, LesSeries series, AddressType adressType ) {
            // A number counts as taken when a unit of any AddressType holds it, as the Address
            // setter checks the whole bus.
            var all = new HashSet<uint>( GetAll( controlSystemId, series ).Select( a => a.Address ) );
            uint min = LesAddressLookup.Ranges[adressType].Item1;
            uint max = LesAddressLookup.Ranges[adressType].Item2;
            for( uint i = min; i <= max; i++ ) {
                if( !all.Contains( i ) ) {
                    yield return i;
                }
            }
        }

        /// <summary>
        ///   Checks if all addresses fit into an existing control system
        /// </summary>
        public static bool FitsInRange( uint controlSystem, List<UnitAddress> addressesToFit ) {
            // Null entries are ignored; each AddressType group is compared separately against the
            // free numbers left in its own range.
            var addressesByRange = addressesToFit.Where( a => a != null ).GroupBy( a => a.AddressType );
            foreach( var rangeGroup in addressesByRange ) {
                // Free numbers are always looked up in series VRF on the target bus.
                int freeCount = GetFreeAddressesOfRange( controlSystem, LesSeries.VRF, rangeGroup.Key ).Count();
                if( freeCount < rangeGroup.Count() ) {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Example: three Indoor units moved to a bus whose free Indoor numbers start 4, 9, 10 get
        /// 4, 9 and 10 in list order.
        /// </summary>
        public static void ChangeControlSystem( uint newControlSystemId, IEnumerable<UnitAddress> addressesToChange ) {
            // Groups are handled one after another, so units moved in earlier groups already take
            // numbers when later groups are counted.
            foreach( var rangeGroup in addressesToChange.GroupBy( a => a.AddressType ) ) {
                var freeInNextBus = GetFreeAddressesOfRange( newControlSystemId, LesSeries.VRF, rangeGroup.Key ).ToList();
                var devicesInCurrentList = rangeGroup.ToList();
                // A group that does not fit is left entirely on its old bus with its old numbers.
                if( devicesInCurrentList.Count <= freeInNextBus.Count ) {
                    for( int j = 0; j < devicesInCurrentList.Count; j++ ) {
                        UnitAddress da = devicesInCurrentList[j];
                        // The bus is changed before the number so the Address setter checks
                        // collisions on the new bus.
                        da.ControlSystemId = newControlSystemId;
                        da.Address = freeInNextBus[j];
                    }
                }
            }
        }
    }

    public static class LesAddressLookup {
        private static Dictionary<AddressType, Tuple<uint, uint>> _ranges;

        public static Dictionary<AddressType, Tuple<uint, uint>> Ranges {
            get {
                // Built on first access and reused after that; all bounds are inclusive.
                if( _ranges == null ) {
                    _ranges = new Dictionary<AddressType, Tuple<uint, uint>> {
            { AddressType.Indoor, new Tuple<uint, uint>(1, 50) },
            { AddressType.Outdoor, new Tuple<uint, uint>(51, 100) },
            { AddressType.Bc, new Tuple<uint, uint>(52, 100)},
            { AddressType.DeviceRc, new Tuple<uint, uint>(101, 199) },
            { AddressType.SystemRc, new Tuple<uint, uint>(200, 250) }
        };
                }
                return _ranges;
            }
        }

        public static uint GetRangeLength( AddressType addressType ) {
            var range = Ranges[addressType];
            // Inclusive count, e.g. Indoor 1 to 50 gives 50. A type missing from the table makes
            // the indexer throw KeyNotFoundException.
            return range == null ? 0 : range.Item2 - range.Item1 + 1;
        }
    }
}
