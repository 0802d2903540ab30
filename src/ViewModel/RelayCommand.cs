/*
 * Wraps a delegate as a WPF command that can always execute. CanExecuteChanged ignores subscribers
 * because that state never changes.
 */
namespace AutoUpgrade.ViewModel {
	using System;
	using System.Windows.Input;

	public class RelayCommand : ICommand {
		private readonly Action<object> execute;

		public RelayCommand(Action<object> execute) {
			this.execute = execute;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }

		public bool CanExecute(object parameter) => true;

		public void Execute(object parameter) => this.execute(parameter);
	}
}
