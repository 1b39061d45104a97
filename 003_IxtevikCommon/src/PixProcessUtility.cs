/*
 * Reads facts about a process from WMI's Win32_Process class, starts an executable that sits
 * beside the running assembly, and finds a top-level window owned by a process. Both WMI lookups
 * go through Search, which returns one property of the first matching process or null. The public
 * methods turn null or any exception into a sentinel (int.MaxValue, null or false) instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ixtevik.Common
{
    public class PixProcessUtility
    {
        /// <summary>
        /// Signature for the EnumWindows callback: returning 0 stops the enumeration, and any
        /// nonzero value asks for the next window.
        /// </summary>
        public delegate int EnumerateWindowsCallback(IntPtr hWnd, IntPtr lParam);
        [ DllImport( "user32.dll" , SetLastError = true ) ]
        static extern uint GetWindowThreadProcessId( IntPtr hWnd, out uint lpdwProcessId );

        [ DllImport( "user32.dll" ) ]
        public static extern int EnumWindows( EnumerateWindowsCallback? lpEnumFunc, IntPtr lParam );

        public static int GetParentProcessId()
        {
            try
            {
                object? result = Search( Process.GetCurrentProcess().Id , "ParentProcessId" );
                if( result == null )    { return int.MaxValue; }
                // WMI gives ParentProcessId as a boxed uint, so it must be unboxed to uint before
                // the int cast; a direct (int) unbox would throw and yield int.MaxValue.
                return (int)( (uint)result );
            }
            catch( Exception _ ) { return int.MaxValue; }
        }

        public static string? GetModuleName( int processId )
        {
            try
            {
                object? value = Search( processId , "ExecutablePath" );
                if( value == null ) return null;
                return Path.GetFileNameWithoutExtension( (string)value );
            }
            catch( Exception _ ) { return null; }
        }

        public static bool Run( string exeName, string? argument, bool isAdministrator, out bool existExe )
        {
            existExe = false;

            try
            {
                if( string.IsNullOrEmpty( exeName ) ) return false;
                string path = "";

                string? dir = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
                // With no directory, exeName stays a bare name and File.Exists resolves it against
                // the current working directory.
                if( dir != null && dir != "" ) path += dir+"\\";
                    
                path += exeName;
                if( File.Exists( path ) == false )  return false;
                // Set before starting, so a false return with existExe true means the file exists
                // but failed to start.
                existExe = true;

                var psInfo = new ProcessStartInfo( path , argument );
                psInfo.UseShellExecute = true;
                psInfo.ErrorDialog = false;
                if( isAdministrator )
                {
                    psInfo.UseShellExecute = true;
                    // The runas verb asks for elevation through the shell; if the prompt is
                    // declined, Start throws and the method returns false.
                    psInfo.Verb = "runas";
                }
                // Disposing the Process object frees only this handle; the started program keeps
                // running.
                using var process = new Process(){ StartInfo = psInfo };
                if( process.Start() == false ) return false;
                return true;
            }
            catch( Exception _ ) { return false; }
        }

        public static IntPtr GetWindowHandleByProcessId( int processId )
        {
            IntPtr handle = IntPtr.Zero;
            EnumWindows(
                ( hwnd , lParam ) =>
                {
                    uint pid;
                    GetWindowThreadProcessId( hwnd , out pid );
                    // The first window whose owner matches ends the search, so the handle returned
                    // may not be the process's main window; IntPtr.Zero means none matched.
                    if( processId == pid )
                    {
                        handle = hwnd;
                        return 0;
                    }
                    return 1;
                }
            , processId );
            return handle;
        }

        static object? Search( int processId, string property )
        {
            string Query = "SELECT " + property + " FROM Win32_Process WHERE ProcessId = " + processId;
            using( ManagementObjectSearcher? Searcher = new ManagementObjectSearcher( @"root\CIMV2", Query ) )
            {
                if( Searcher == null ) return null;
                using( var results = Searcher.Get() )
                using( var enm = results.GetEnumerator() )
                {
                    if( enm == null ) return null;
                    // Only the first result is read; a process id with no match gives null.
                    if( enm.MoveNext() == false ) return null;
                    var mbo = enm.Current;
                    if( mbo == null ) return null;
                    return mbo[ property ];
                }
            }
        }
    }
}
