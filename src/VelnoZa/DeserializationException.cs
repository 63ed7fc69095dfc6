/*
 * An Exception subclass with only a message constructor, marking deserialization failures by type.
 */
using System;

namespace VelnoZa
{
	public class DeserializationException : Exception
	{
		public DeserializationException(string message) : base(message)
		{
		}
	}
}
