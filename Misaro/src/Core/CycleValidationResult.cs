/*
 * Collects three validation flags; IsEasyValid needs the first two true, and IsFullyValid also
 * needs IsNdtValid.
 */
namespace Misaro.Core
{
    public class CycleValidationResult
    {
        public bool IsInternallyValid { get; set; }
        public bool IsValidDeviceRemoteControling { get; set; }
        public bool IsNdtValid { get; set; }
        public bool IsEasyValid => IsInternallyValid && IsValidDeviceRemoteControling;
        public bool IsFullyValid => IsEasyValid && IsNdtValid;
    }

}
