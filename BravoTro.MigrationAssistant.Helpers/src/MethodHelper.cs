/*
 * Runs a delegate on its own new thread, either without waiting or with a time limit in
 * milliseconds. Each Execute overload calls the matching TryExecute, which starts the thread,
 * waits with Join and aborts the thread if it is still running. Execute then turns a timeout or
 * failure into an exception naming the delegate's method. The overloads differ only in passing
 * zero, one or two object arguments into the thread's closure.
 */
using System;

namespace BravoTro.MigrationAssistant.Helpers
{
	public class MethodHelper
	{
		public static void ExecuteAsync<T>(Func<T> func)
		{
			try
			{
				T toReturn = default(T);
				System.Threading.Thread thread = new System.Threading.Thread(delegate()
				{
					toReturn = func();
				});
				thread.Start();
			}
			catch (Exception e)
			{
				// Exceptions thrown by func happen on the new thread, so this catch only sees
				// failures in creating or starting the thread.
				throw new Exception(string.Format("{0} failed to run.", func.Method.Name), e);
			}
		}

		public static T Execute<T>(Func<T> func, int timeout)
		{
			bool succeeded = false;
			try
			{
				T toReturn = TryExecute<T>(func, timeout, out succeeded);
				if (succeeded)
				{
					return toReturn;
				}
			}
			catch (Exception e)
			{
				// Exceptions from TryExecute, including func's own wrapped exception, are wrapped
				// again here under the timeout message.
				throw new Exception(string.Format("{0} failed to complete within {1} milliseconds.", func.Method.Name, timeout), e);
			}
			// Reached only when the join timed out.
			throw new Exception(string.Format("{0} failed to complete within {1} milliseconds", func.Method.Name, timeout));
		}

		public static T TryExecute<T>(Func<T> func, int timeout, out bool completed)
		{
			T toReturn = default(T);
			Exception error = null;
			// The result and any exception are written to captured locals, so they can be read
			// after Join.
			System.Threading.Thread thread = new System.Threading.Thread(delegate()
			{
				try
				{
					toReturn = func();
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			thread.Start();
			// Join returns false if the thread is still running after timeout milliseconds, and -1
			// waits without limit. Example: timeout 500 with a func that needs two seconds gives
			// completed false after about 500 ms.
			completed = thread.Join(timeout);
			if (!completed)
			{
				thread.Abort();
			}
			else if (error != null)
			{
				throw new Exception(string.Format("{0} failed to run.", func.Method.Name), error);
			}
			return toReturn;
		}

		public static TResult Execute<TResult>(Func<object, TResult> func, object prm1, int timeout)
		{
			bool succeeded = false;
			try
			{
				TResult toReturn = TryExecute<TResult>(func, prm1, timeout, out succeeded);
				if (succeeded)
				{
					return toReturn;
				}
			}
			catch (Exception e)
			{
				throw new Exception(string.Format("{0} failed to complete within {1} milliseconds.", func.Method.Name, timeout), e);
			}
			throw new Exception(string.Format("{0} failed to complete within {1} milliseconds", func.Method.Name, timeout));
		}

		public static TResult TryExecute<TResult>(Func<object, TResult> func, object prm1, int timeout, out bool completed)
		{
			TResult toReturn = default(TResult);
			// Unlike the parameterless TryExecute, an exception from func is not captured here and
			// is not rethrown to the caller.
			System.Threading.Thread thread = new System.Threading.Thread(delegate()
			{
				toReturn = func(prm1);
			});
			thread.Start();
			completed = thread.Join(timeout);
			if (!completed)
			{
				thread.Abort();
			}
			return toReturn;
		}

		public static TResult Execute<TResult>(Func<object, object, TResult> func, object prm1, object prm2, int timeout)
		{
			bool succeeded = false;
			try
			{
				TResult toReturn = TryExecute<TResult>(func, prm1, prm2, timeout, out succeeded);
				if (succeeded)
				{
					return toReturn;
				}
			}
			catch (Exception e)
			{
				throw new Exception(string.Format("{0} failed to complete within {1} milliseconds.", func.Method.Name, timeout), e);
			}
			throw new Exception(string.Format("{0} failed to complete within {1} milliseconds", func.Method.Name, timeout));
		}

		public static TResult TryExecute<TResult>(Func<object, object, TResult> func, object prm1, object prm2, int timeout, out bool completed)
		{
			TResult toReturn = default(TResult);
			System.Threading.Thread thread = new System.Threading.Thread(delegate()
			{
				toReturn = func(prm1, prm2);
			});
			thread.Start();
			completed = thread.Join(timeout);
			if (!completed)
			{
				thread.Abort();
			}
			return toReturn;
		}
	}
}
