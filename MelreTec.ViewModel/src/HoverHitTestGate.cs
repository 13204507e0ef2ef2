/*
 * Limits hit testing to pointer moves of at least a minimum distance from the last position that
 * passed. It keeps that position until Reset clears it.
 */
using System;

namespace MelreTec.ViewModel
{
	public sealed class HoverHitTestGate
	{
		private readonly double minimumDistanceSquared;
		private bool hasLastPosition;
		private double lastX;
		private double lastY;

		public HoverHitTestGate(double minimumDistance = 3)
		{
			if (minimumDistance < 0)
				throw new ArgumentOutOfRangeException(nameof(minimumDistance));

			minimumDistanceSquared = minimumDistance * minimumDistance;
		}

		public bool ShouldTest(double x, double y)
		{
			if (hasLastPosition)
			{
				double deltaX = x - lastX;
				double deltaY = y - lastY;
				// Squared distances are compared, so no square root is needed. With the default 3
				// the threshold is 9, so a move of (2, 2) gives 8 and is skipped. The last
				// position is not updated on a skip, so small moves add up until they pass the
				// threshold.
				if (deltaX * deltaX + deltaY * deltaY < minimumDistanceSquared)
					return false;
			}

			lastX = x;
			lastY = y;
			hasLastPosition = true;
			return true;
		}

		public void Reset()
		{
			hasLastPosition = false;
		}
	}
}
