/*
 * Turns API failures into error dialogs. The aggregate overload visits each inner exception and
 * shows a dialog for every APIException. The single overload passes the exception's message id and
 * both callbacks to the shared dialog helper.
 */
using System;
using Dravevik.Shared;
using Android.App;

namespace Dravevik.Utils
{
	public static class APIHelper
	{
		public static void DisplayAPIExceptionDialog(Activity activity, AggregateException e, EventHandler acceptCallback, EventHandler declineCallback)
		{
			e.Handle(ex =>
			{
				var exception = ex as APIException;
				if (exception != null)
				{
					DisplayAPIExceptionDialog(activity, exception, acceptCallback, declineCallback);
				}
				// Returning true marks every inner exception as handled, non-API ones included, so
				// Handle never rethrows.
				return true;
			});
		}

		public static void DisplayAPIExceptionDialog(Activity activity, APIException e, EventHandler acceptCallback, EventHandler declineCallback)
		{
			EnvironmentHelper.DisplayDialog(Resource.Drawable.dialog_error_background, e.MessageId, acceptCallback, declineCallback);
		}
	}
}
