/*
 * Reports how far the mouse is from the control's centre while the left button is held over it. A
 * 50 ms timer raises ValueUpdated on every tick, and subscribers read Value to get the current
 * offset vector. The timer starts on left-button-down, or when the pointer enters with the button
 * already pressed. It stops on button-up or when the pointer leaves. The centre comes from
 * OnApplyTemplate, so Value is measured from (0,0) until the template has been applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using FormsTimer = System.Windows.Forms.Timer;

namespace Misaro.Controls
{
	/// <summary>
	/// 回転角を決める機能を実想するUserControlです。
	/// </summary>
	public partial class RotationControl : UserControl
	{
		public event EventHandler<EventArgs> ValueUpdated;

		//-----------------------------[ properties ]----------------------------

		/// <summary>コントロールの内側の中央点を取得します。</summary>
		public Point CenterPoint
		{
			get { return this._centerPoint; }
		}

		/// <summary>Control内の中央点とMouseのPosition値に差を取得します。</summary>
		public Vector Value
		{
			// Computed fresh on every read from the live mouse position. Example: a 100x100
			// control has its centre at (50,50), so a mouse at (80,30) gives (30,-20).
			get { return Mouse.GetPosition(this) - this._centerPoint; }
		}

		/// <summary>Loopの周期に使います。</summary>
		private FormsTimer _timer;

		/// <summary>実際の中央点を記録します。</summary>
		private Point _centerPoint;

		public RotationControl()
		{
			InitializeComponent();

			// A Windows Forms timer raises Tick on the thread that created it, so ValueUpdated
			// handlers run on the UI thread.
			this._timer = new FormsTimer();
			this._timer.Interval = 50;
			this._timer.Tick += new EventHandler(_timer_Tick);
			this.MouseLeftButtonDown += new MouseButtonEventHandler(RotationControl_MouseLeftButtonDown);
			this.MouseLeftButtonUp += new MouseButtonEventHandler(RotationControl_MouseLeftButtonUp);
			this.MouseEnter += new MouseEventHandler(RotationControl_MouseEnter);
			this.MouseLeave += new MouseEventHandler(RotationControl_MouseLeave);
		}

		/// <summary>Timerの周期ごとに実行するメソッドです。
		/// ValueUpdatedイベントがNullではなかったら発生させます。</summary>
		/// <param name="sender">アプリケーション</param>
		/// <param name="e">イベント自身</param>
		private void _timer_Tick(object sender, EventArgs e)
		{
			if (this.ValueUpdated != null)
			{
				this.ValueUpdated(this, new EventArgs());
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Uses the explicitly set Width and Height rather than the rendered size; if they are
			// unset (NaN), the centre and therefore Value are NaN.
			this._centerPoint = new Point(this.Width / 2, this.Height / 2);
		}

		#region [event handler]

		/// <summary>UserControlからmouseのポジションがExitする時、
		/// Timerの動作を止めます。</summary>
		/// <param name="sender">ユーザコントロール</param>
		/// <param name="e">EventArgs</param>
		private void RotationControl_MouseLeave(object sender, MouseEventArgs e)
		{
			_timer.Stop();
		}

		/// <summary>UserControlの中にmouseのポジションが入ると、
		/// Mouseの左ボタンの状態を確認します。
		/// Mouseの左ボタンが押えている状態だったらTimerの動作を始めます。</summary>
		/// <param name="sender">ユーザコントロール</param>
		/// <param name="e">EventArgs</param>
		private void RotationControl_MouseEnter(object sender, MouseEventArgs e)
		{
			// Lets a drag resume without a new click when the pointer comes back inside with the
			// button still held.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				this._timer.Start();
			}
		}

		/// <summary>Mouseの左ボタンを押せたら、Timerの動作を始めます。</summary>
		/// <param name="sender">ユーザコントロール</param>
		/// <param name="e">EventArgs</param>
		private void RotationControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this._timer.Start();
		}

		/// <summary>Mouseの左ボタンをはなしたら、Timerの動作を止めます。</summary>
		/// <param name="sender">ユーザコントロール</param>
		/// <param name="e">EventArgs</param>
		private void RotationControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this._timer.Stop();
		}

		#endregion

	}
}
