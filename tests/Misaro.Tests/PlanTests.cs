using System;
using Misaro.Core;
using Misaro.Tracing;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The plan: the parts that load under Mono. ControlSystem's static
    /// constructor hooks Floor's events and Floor is a Canvas, so no control system can be created
    /// or removed here; CoolingCycle's constructor hooks PlotElement (a Control) and Floor, and
    /// PlanManager (IsAllowedAddress, the M-NET sums) and PlanValidator.CanPlace* (unit data with
    /// a Size3D) do not load either. Those rules were checked by reading.
    /// </summary>
    public class PlanTests
    {
        [Fact]
        public void Tracer_KeepsValidationMessagesPerCategory_OnlyWhileTracingIsOn_AsTheCheckReportReadsThem()
        {
            try
            {
                // As the cycle check in the main window: clear, switch on, validate, read, switch off.
                Tracer.ClearMessages();
                Tracer.TracingEnabled = true;
                Tracer.AddMessage("unconnected", TracingCategories.Error);
                Tracer.AddMessage("no outdoor unit", TracingCategories.Error);
                Tracer.AddMessage("custom multiplier", TracingCategories.Warning);
                Tracer.AddMessage("R32");                                   // no category: a note

                Assert.Equal("unconnected\n\nno outdoor unit", Tracer.GetMessagesByCategory(TracingCategories.Error));
                Assert.Equal("custom multiplier", Tracer.GetMessagesByCategory(TracingCategories.Warning));
                Assert.Equal("R32", Tracer.GetMessagesByCategory(TracingCategories.Note));
                Assert.Equal("", Tracer.GetMessagesByCategory(TracingCategories.Debug));

                Tracer.TracingEnabled = false;
                Tracer.AddMessage("dropped", TracingCategories.Warning);
                Assert.Equal("custom multiplier", Tracer.GetMessagesByCategory(TracingCategories.Warning));

                // Clearing works with tracing off too, so the next check starts empty.
                Tracer.ClearMessages();
                Assert.Equal("", Tracer.GetMessagesByCategory(TracingCategories.Error));
                Tracer.TracingEnabled = true;
                Tracer.AddMessage("again", TracingCategories.Error);
                Assert.Equal("again", Tracer.GetMessagesByCategory(TracingCategories.Error));
            }
            finally
            {
                Tracer.TracingEnabled = false;
                Tracer.ClearMessages();
            }
        }

        [Fact]
        public void Tracer_DistinctNotes_KeepTheFirstOfEachInOrder_AndTheLineEndGoesOnlyBetween()
        {
            try
            {
                Tracer.ClearMessages();
                Tracer.TracingEnabled = true;
                foreach (string note in new[] { "a\n", "b\n", "a\n", "c\n" })
                {
                    Tracer.AddMessage(note, TracingCategories.PrintableNote);
                }

                // The part list reads the printable notes distinct and joined without a separator.
                Assert.Equal("a\nb\nc\n", Tracer.GetMessagesByCategory(TracingCategories.PrintableNote, true, null));
                Assert.Equal("a\n|b\n|a\n|c\n", Tracer.GetMessagesByCategory(TracingCategories.PrintableNote, false, "|"));
                Assert.Equal("a\n\n\nb\n\n\nc\n", Tracer.GetMessagesByCategory(TracingCategories.PrintableNote, true));
            }
            finally
            {
                Tracer.TracingEnabled = false;
                Tracer.ClearMessages();
            }
        }

        [Fact]
        public void AdditionalLiquidAmount_RoundsUpToTheNextTenth_WithoutFloatingPointCreep()
        {
            // Shown per cycle in the main window and in the part list.
            Assert.Equal(2.7, CoolingCycle.RoundAdditionalLiquidAmount(2.61));
            Assert.Equal(0.1, CoolingCycle.RoundAdditionalLiquidAmount(0.01));
            Assert.Equal(2.0, CoolingCycle.RoundAdditionalLiquidAmount(2.0));
            Assert.Equal(0.0, CoolingCycle.RoundAdditionalLiquidAmount(0.0));

            // Values already on a tenth stay there even when the double lies just above it.
            Assert.Equal(2.7, CoolingCycle.RoundAdditionalLiquidAmount(2.7));
            Assert.Equal(0.3, CoolingCycle.RoundAdditionalLiquidAmount(0.1 + 0.2));   // 0.30000000000000004
            Assert.Equal(3.3, CoolingCycle.RoundAdditionalLiquidAmount(1.1 * 3));     // 3.3000000000000003

            // Negative amounts round toward zero; NaN cannot be rounded.
            Assert.Equal(-2.6, CoolingCycle.RoundAdditionalLiquidAmount(-2.61));
            Assert.Throws<OverflowException>(() => CoolingCycle.RoundAdditionalLiquidAmount(double.NaN));
        }
    }
}
