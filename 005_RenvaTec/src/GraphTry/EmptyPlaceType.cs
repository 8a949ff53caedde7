/*
 * Holds four public double fields, Begin, End, x1 and x2, without behaviour.
 */
using System;

namespace GraphTry {
	public class EmptyPlaceType {
		public Double Begin, End, x1, x2;
	}
}
