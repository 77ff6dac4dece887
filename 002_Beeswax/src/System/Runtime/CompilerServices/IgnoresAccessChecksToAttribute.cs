/*
 * Declares a repeatable, assembly-level attribute that takes an assembly name and keeps no state.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
	/// <summary>
	/// The name is not stored; it stays only as the attribute's recorded argument.
	/// </summary>
	public IgnoresAccessChecksToAttribute(string assemblyName)
	{
	}
}
