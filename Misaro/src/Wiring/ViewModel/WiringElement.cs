/*
 * Abstract base for items in the wiring layout. It holds the plan element it wraps, layout flags,
 * and fixed connector offsets, and subclasses override the virtual connection flags. Setting
 * RenderBounds raises both the instance PropertyChanged and the static RenderBoundsChanged, with
 * the element as sender.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Misaro.Data;

namespace Misaro.Wiring.ViewModel
{
	public abstract class WiringElement : INotifyPropertyChanged
	{
		private Rect _renderBounds;

		protected WiringElement(IPlanElement unit)
		{
			Unit = unit;
		}

		public IPlanElement Unit { get; private set; }
		public object Parent { get; set; }

		public virtual string Name => "Undefined Name";
		public double Offset => 12;
		public double PowerConnectorStart => -12;
		public double BusConnectorStart => -12;
		public bool IsFirst { get; set; }
		public bool IsLast { get; set; }
		public virtual bool HasTb3Connection => false;
		public virtual bool HasTb7Connection => false;
		public bool IsBehindTb7Elements { get; set; }
		public uint Address { get; set; }

		public Rect RenderBounds
		{
			get => _renderBounds;
			set
			{
				_renderBounds = value;
				OnPropertyChanged();
				RenderBoundsChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Static, so a subscriber hears changes from every element and must use the sender to tell
		/// them apart.
		/// </summary>
		public static event EventHandler<EventArgs> RenderBoundsChanged;
		public bool DoubleSpace { get; set; }
		public virtual bool HasTb7Port => true;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Drops references to the wrapped unit and parent; Unit reads null afterwards.
		/// </summary>
		public virtual void Cleanup()
		{
			if (Unit != null)
			{
				Unit = null;
			}

			Parent = null;
		}
	}
}
