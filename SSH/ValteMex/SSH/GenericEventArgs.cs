using System;

namespace ValteMex.SSH
{
	/// <summary>
	/// Event data that carries one value of any type, fixed when the event is raised.
	/// </summary>
	public class GenericEventArgs<T> : EventArgs
	{
		private T _item;

		/// <summary>
		/// Gets the item assigned to the event.
		/// </summary>
		public T Item
		{
			get { return _item; }
		}

		public GenericEventArgs(T prop)
		{
			_item = prop;		
		}
	}
}
