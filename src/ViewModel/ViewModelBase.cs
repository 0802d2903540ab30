/*
 * Gives view models change notification. SetProperty stores a new value and raises PropertyChanged
 * only when the value differs, and names the property from its caller when no name is passed.
 */
namespace AutoUpgrade.ViewModel {
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;

	public abstract class ViewModelBase : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// propertyName 为 null 时取调用它的属性 setter 的名字；setter 被内联时为 null，界面刷新全部绑定
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void SetProperty<T>(ref T field, T value, string propertyName) {
			if (EqualityComparer<T>.Default.Equals(field, value)) {
				return;
			}
			field = value;
			if (propertyName == null) {
				// Frame 1 is the calling method, so set_Title gives Title and any other caller
				// gives null. NoInlining keeps SetProperty's own frame on the stack, so index 1 is
				// right.
				var caller = new StackFrame(1).GetMethod().Name;
				propertyName = caller.StartsWith("set_") ? caller.Substring(4) : null;
			}
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
