/*
 * COM-visible contract that returns a module object for a given name and version.
 */
using System;
using System.Runtime.InteropServices;

namespace Sphere
{
	[ComVisible(true), Guid("3545B823-47D0-4553-BA96-03EAD51A88D0")]
	public interface ILoader
	{
		object LoadModule(string name, string version);
	}
}
