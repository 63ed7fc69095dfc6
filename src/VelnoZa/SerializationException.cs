/*
 * An Exception subclass with only a message constructor, marking serialization failures by type.
 */
using System;

namespace VelnoZa
{
	public class SerializationException : Exception
	{
		public SerializationException(string message) : base(message)
		{
		}
	}
}
