namespace VelnoZa
{
	/// <summary>
	/// Base class for all changes
	/// </summary>
	public abstract class Modification
	{
		public int Number;
		/// <summary>
		/// Each subclass returns a fixed lowercase tag: created, updated or deleted.
		/// </summary>
		public abstract string Type
		{
			get;
		}

		public abstract string GetLuid();
	}
}
