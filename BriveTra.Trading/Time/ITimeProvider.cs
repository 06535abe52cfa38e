/*
 * Exposes the current UTC time through a single replaceable property.
 */
using System;

namespace BriveTra.Trading.Time
{
	public interface ITimeProvider
	{
		DateTime UtcNow { get; }
	}
}
