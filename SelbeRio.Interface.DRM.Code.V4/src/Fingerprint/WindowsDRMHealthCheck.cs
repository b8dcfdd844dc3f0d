/*
 * Tries to bring the Windows fingerprint storage back to a usable state. It first re-initializes
 * the storage and, if that fails, runs an external helper executable with an argument chosen from
 * the storage's failure state. PerformHealthCheck clears the cached state, then performHealthCheck
 * recurses with a round count: rounds 0 and 1 heal automatically, round 2 asks the user first, and
 * round 3 stops. The helper's exit code is read as HealReturnValues flags, split by getHealReturns
 * and tested by the is* predicates. Static fields carry the last argument, the binary path and the
 * last result between rounds.
 */
using App.Strings;
using SelbeRio.Common.Logging;
using SelbeRio.Common.ThreadTracker;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage;
using SelbeRio.Visual.Native.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
	public static class WindowsDRMHealthCheck
	{
		/// <summary>
		/// Recursion stops once retryCount reaches this, so at most three rounds (0, 1, 2) do any
		/// work.
		/// </summary>
		private const int MAX_HEAL_RETRIES = 3;
		/// <summary>
		/// Ten seconds, which the helper process gets to exit before its result counts as a
		/// timeout.
		/// </summary>
		private const int PROC_TIMEOUT_MS = 10 * 1000;
		/// <summary>
		/// Set on every exit path of both performHeal overloads; when the user declines in round 2,
		/// it is reported as the previous outcome.
		/// </summary>
		private static HealReturnValues lastProcReturnValue;
		private static string prevHealArg;
		private static string spCompPath = null;

		public static void PerformHealthCheck()
		{
			// Cleared first so a new check recomputes the binary path and starts again with the
			// first heal argument.
			spCompPath = null;
			prevHealArg = null;
			performHealthCheck( 0 );
		}

		private static void performHealthCheck( int retryCount )
		{
			if ( retryCount >= MAX_HEAL_RETRIES ) {
				EDULogger.LogError( "max heal retries exceeded", StringTable.GetString1() );
				return;
			}

			if ( !UnityThreadTracker.IsMainThread() ) {
				EDULogger.LogError( "Not on main thread!", StringTable.GetString1() );
				return;
			}

			// Reset before Init forces a fresh evaluation instead of reusing the state from an
			// earlier round.
			WindowsFingerprintStorage.Reset();
			WindowsFingerprintStorage.Init();
			var fpStateResult = WindowsFingerprintStorage.Instance;

			// result already OK
			if ( fpStateResult.IsUsable ) {
				return;
			}

			// Do initial/retry healthcheck and return if needed
			if ( retryCount < 2 ) {
				// The permissions dialog appears only in the very first round, not on the
				// automatic retry.
				if ( retryCount == 0 ) {
					NativeHelper.Instance.ShowErrorDialog( "Fingerprint storage cannot be accessed. Please restore permissions.", StringTable.GetString38() );
				}

				EDULogger.LogError( "Fingerprint storage error: " + Enum.GetName( typeof( FingerprintStorageState ), fpStateResult.State ) + "\n Healthcheck failed! Invalid state and failed to find healthcheck binary!", StringTable.GetString1() );

				var retCode = performHeal( fpStateResult.State );
				getHealReturns( retCode, out string[] retValues );
				EDULogger.LogError( "Initial retry healthcheck done, returned: " + string.Join( ", ", retValues ) );

				// A timeout or a missing binary goes straight to the error dialog. Any other
				// result leads to another round with the count raised, including a completed heal
				// that still left storage unusable.
				if ( !isHealAnyAttemptDone( retCode ) ) {
					retryCount += 1;
					performHealthCheck( retryCount );
					return;
				}

				performHealShow( retCode );
				return;
			}

			// We know there was something wrong and we are on the retry.
            if ( NativeHelper.Instance.ShowYesNoDialog( "Fingerprint storage is not accessible, do you want to attempt to fix it?", StringTable.GetString38() ) ) {
				// The round-2 heal passes the literal argument "normal" to the helper instead of
				// one chosen from the state.
				var retCode = performHeal( "normal" );
				bool isHealed = true;
				if ( isHealSuccess( retCode ) ) {
					EDULogger.Log( "Healthcheck success", StringTable.GetString1() );

					// After an exit code reporting success, the storage is reinitialized, and
					// isHealed is cleared if the storage is still unusable.
					WindowsFingerprintStorage.Reset();
					WindowsFingerprintStorage.Init();
					if ( !WindowsFingerprintStorage.Instance.IsUsable ) {
						isHealed = false;
						EDULogger.LogError( "Failed to repair health! Fingerprint storage state after that: " + WindowsFingerprintStorage.Instance.State.ToString(), StringTable.GetString1() );
					}
				} else {
					isHealed = false;
				}

				if ( !isHealed ) {
					getHealReturns( retCode, out string[] retValues );
					EDULogger.LogError( "Failed to repair health, attempted/returned: " + string.Join( ", ", retValues ), StringTable.GetString1() );
					NativeHelper.Instance.ShowErrorDialog( "Failed to repair health: " + string.Join( ", ", retValues ), StringTable.GetString38() );
				}
			} else {
				// When the user declines, the flags from the last recorded heal result are shown
				// together with the current storage state.
				getHealReturns( lastProcReturnValue, out string[] retValues );
				var retValuesAll = new List<string>( retValues );
				retValuesAll.Add( fpStateResult.State.ToString() );
				var retValuesString = string.Join( ", ", retValuesAll );
				NativeHelper.Instance.ShowErrorDialog( "Fingerprint storage not accessible, status: " + retValuesString, StringTable.GetString38() );
			}
		}

		private static void performHealShow( HealReturnValues retCode )
		{
			getHealReturns( retCode, out string[] retValues );
			EDULogger.LogError( "Healthcheck returned: " + string.Join( ", ", retValues ), StringTable.GetString1() );
			NativeHelper.Instance.ShowErrorDialog( "Health check failed! Health check binary returned error(s): " + string.Join( ", ", retValues ), StringTable.GetString38() );
		}

		private static HealReturnValues performHeal( FingerprintStorageState stateResult )
		{
			string firstArg = null;
			string secondArg = null;
			// Only two states map to arguments, using the same two strings in opposite order. Any
			// other state records and returns FAIL without starting a process.
			if ( stateResult == FingerprintStorageState.FAILED_TO_READ_VALIDATION_KEY ) {
				firstArg = StringTable.GetString53();
				secondArg = StringTable.GetString54();
			} else if ( stateResult == FingerprintStorageState.FAILED_TO_CREATE_FINGERPRINT ) {
				firstArg = StringTable.GetString54();
				secondArg = StringTable.GetString53();
			}

			if ( firstArg == null ) {
				// no valid healthcheck outcome
				EDULogger.LogError( "No valid heal outcome for state: " + Enum.GetName( typeof( FingerprintStorageState ), stateResult ), StringTable.GetString1() );
				lastProcReturnValue = HealReturnValues.FAIL;
				return HealReturnValues.FAIL;
			}
			// Picks firstArg unless the previous round already used it. Example:
			// FAILED_TO_READ_VALIDATION_KEY gives GetString53 in round 0, when prevHealArg is
			// null, and GetString54 in round 1, because prevHealArg then equals GetString53.
			string toHeal = (prevHealArg == firstArg) ? secondArg : firstArg;
			EDULogger.Log( "Heal arg: " + toHeal, StringTable.GetString1() );
			prevHealArg = toHeal;
			return performHeal( toHeal );
		}

		private static HealReturnValues performHeal( string arg )
		{
			string exeName = StringTable.GetString57();
			if ( spCompPath == null ) {
				// DirectoryInfo resolves a relative directory against the current working
				// directory; the result is cached until the next PerformHealthCheck.
				spCompPath = Path.Combine( new DirectoryInfo( StringTable.GetString58() ).FullName, exeName );
			}

			if ( !File.Exists( spCompPath ) ) {
				EDULogger.LogError( "health check binary not found", StringTable.GetString1() );
				lastProcReturnValue = HealReturnValues.FAIL | HealReturnValues.FAIL_HEAL_NOT_FOUND;
				return HealReturnValues.FAIL | HealReturnValues.FAIL_HEAL_NOT_FOUND;
			}

			ProcessStartInfo psi = new ProcessStartInfo {
				FileName = spCompPath,
				Arguments = arg,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			using ( Process p = new Process() ) {
				p.StartInfo = psi;
				p.Start();

				// Returns before reading ExitCode, which would throw for a process that has not
				// exited.
				if ( !p.WaitForExit( PROC_TIMEOUT_MS ) ) {
					EDULogger.LogError( "health check binary timed out!", StringTable.GetString1() );
					lastProcReturnValue = HealReturnValues.FAIL | HealReturnValues.FAIL_PROC_TIMEOUT;
					return lastProcReturnValue;
				}

				int exitCode = p.ExitCode;

				// only for doing a debug log dump:
				List<HealReturnValues> retValues = getHealReturns( (HealReturnValues)exitCode, out string[] retValueStrings );
				lastProcReturnValue = (HealReturnValues)exitCode;
				if ( isHealSuccess( retValues ) ) {
					EDULogger.Log( "Healthcheck success", StringTable.GetString1() );
				} else {
					EDULogger.LogError( "Failed to repair health, attempted/returned: " + string.Join( ", ", retValueStrings ), StringTable.GetString1() );
				}

				return (HealReturnValues)exitCode;
			}
		}

		private static bool isHealSuccess( List<HealReturnValues> returnedValues ) 
		{
			// Success needs the SUCCESS flag and no FAIL flag, so an exit code carrying both
			// counts as failure.
			return returnedValues.Contains( HealReturnValues.SUCCESS ) && !returnedValues.Contains( HealReturnValues.FAIL );
		}

		private static bool isHealSuccess( HealReturnValues retCode )
		{
			return isHealSuccess( getHealReturns( retCode, out string[] _ ) );
		}

		private static List<HealReturnValues> getHealReturns( HealReturnValues returns, out string[] returnValuesStr )
		{
			List<HealReturnValues> returnValues = new List<HealReturnValues>();
			List<string> returnValuesStrTmp = new List<string>();

			// Collects every enum member whose bits are all present in returns, using HasFlag.
			// Example: FAIL | FAIL_PROC_TIMEOUT yields at least those two members and their names.
			foreach ( HealReturnValues flag in Enum.GetValues( typeof( HealReturnValues ) ) ) {
				if ( returns.HasFlag( flag ) ) {
					returnValues.Add( flag );
					returnValuesStrTmp.Add( flag.ToString() );
				}
			}
			returnValuesStr = returnValuesStrTmp.ToArray();
			return returnValues;
		}

		private static bool isHealNoHealerFound( List<HealReturnValues> returnValues )
		{
			return returnValues.Contains( HealReturnValues.FAIL ) && returnValues.Contains( HealReturnValues.FAIL_HEAL_NOT_FOUND );
		}

		private static bool isHealNoHealerFound( HealReturnValues retCode )
		{
			return isHealNoHealerFound( getHealReturns( retCode, out string[] _ ) );
		}

		private static bool isHealProcFailedTimeout( List<HealReturnValues> returnValues )
		{
			return returnValues.Contains( HealReturnValues.FAIL ) && returnValues.Contains( HealReturnValues.FAIL_PROC_TIMEOUT );
		}

		private static bool isHealProcFailedTimeout( HealReturnValues retCode )
		{
			return isHealProcFailedTimeout( getHealReturns( retCode, out string[] _ ) );
		}

		/// <summary>
		/// True for a timeout or a missing helper binary, which performHeal(string) reports as FAIL
		/// plus its own flag.
		/// </summary>
		private static bool isHealAnyAttemptDone( HealReturnValues retCode )
		{
			return isHealProcFailedTimeout( retCode ) || isHealNoHealerFound( retCode );
		}

	}
}
