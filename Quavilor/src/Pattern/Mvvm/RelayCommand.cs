/*
 * Wraps a required execute delegate and an optional predicate as an ICommand. CanExecute returns
 * true when no predicate was given, and Execute passes the parameter straight to the delegate.
 */
using System;
using System.Windows.Input;

namespace Quavilor.Pattern.Mvvm
{
	/// <summary>
	/// 명령을 실행하고 실행 가능여부를 판별하는 기능을 가진 ICommand 구현 클래스
	/// </summary>
	public class RelayCommand : ICommand
	{
		private readonly Action<object> execute;
		private readonly Predicate<object> canExecute;

		public RelayCommand(Action<object> execute)
			: this(execute, null)
		{
		}

		/// <summary>
		/// Both accessors drop the handler, so this command never raises CanExecuteChanged.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public RelayCommand(Action<object> execute, Predicate<object> canExecute)
		{
			if (execute == null)
				throw new ArgumentNullException("execute");

			this.execute = execute;
			this.canExecute = canExecute;
		}

		public bool CanExecute(object parameter)
		{
			return this.canExecute == null || this.canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			this.execute(parameter);
		}
	}
}
