/*
 * A tray-resident host process that serves a WebSocket endpoint over TLS on a fixed local port,
 * with a certificate and password built from embedded encoded strings. Main runs these steps in
 * order: create the logger, record the OS name, kill other processes with either plugin name, load
 * plugin config, pick one of four certificate loaders from the "Startup" app setting, and start
 * listening. Unless the first argument is "0", it then shows a tray icon and blocks forever. Any
 * exception escaping startup is logged and the process exits with code -1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WebSockets;
using WebSocketsCmd.Server;
using WebSockets.Common;
using NorvovanCamsHandle;
using System.Configuration;

namespace WebSocketsCmd
{
    /// <summary>
    /// Static-only entry class, so all state lives in the static fields below and is set up by
    /// Main.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Used as a process name for lookups, so it must match the executable's file name without
        /// its extension.
        /// </summary>
        public const string APP_NAME = "NORVOVAN-CA Plugin";

        public const string BRANCH_NAME = "NORVOVAN-CAMS Plugin";

        /// <summary>
        /// Default shown in the tray text; Main replaces it with the "Version" app setting when one
        /// is present, and only on the tray-icon path.
        /// </summary>
        public static string VERSION = "1.0.0.1";

        /// <summary>
        /// Port passed to WebServer.Listen together with the selected certificate.
        /// </summary>
        private static readonly int port = 3883;

        private static NotifyIcon notifyIcon;

        private const int SW_HIDE = 0;

        private const int SW_SHOW = 5;

        /// <summary>
        /// Set first thing in Main; KillOtherProcess and the certificate loaders write to it, so it
        /// must be assigned before they run.
        /// </summary>
        private static IWebSocketLogger _logger;

        /// <summary>
        /// Win32 call returning the handle of the console window attached to this process, for use
        /// with ShowWindow and the SW_ constants above.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Returns true only when more than one process with APP_NAME exists, because the current
        /// process is itself counted in the lookup.
        /// </summary>
        private static bool CheckProcessRunning()
        {
            Process[] processesByName = Process.GetProcessesByName(Program.APP_NAME);
            if (processesByName.Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Kills every process with the given name except this one, telling them apart by process
        /// Id.
        /// </summary>
        private static void KillOtherProcess(string appname)
        {
            try
            {
                Process[] processesByName = Process.GetProcessesByName(appname);
                // The Id is read once before the loop and compared per process, so the running
                // instance survives even when it matches the name.
                int id = Process.GetCurrentProcess().Id;
                // The try wraps the whole loop, so if Kill throws for one process, any processes
                // after it in the array are left running and only the first error is logged.
                for (int i = 0; i < processesByName.Length; i++)
                {
                    Process process = processesByName[i];
                    if (!process.Id.Equals(id))
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(typeof(Program), ex);
            }
        }

        /// <summary>
        /// Moves each UTF-16 code unit by shift and adjusts results that leave the 0..65535 range
        /// by adding or subtracting char.MaxValue. For example, 'D' (68) with shift -3 becomes 65,
        /// which is 'A'. A code of 1 with shift -3 gives -2, which becomes 65533.
        /// </summary>
        private static string ShiftCharacters(string source, short shift)
        {
            int maxValue = char.MaxValue;
            int minValue = char.MinValue;
            char[] array = source.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                // char plus short is computed as int, so the sum can briefly fall outside the char
                // range before the checks below adjust it.
                int code = array[i] + shift;
                if (code > maxValue)
                {
                    code -= maxValue;
                }
                else if (code < minValue)
                {
                    code += maxValue;
                }
                // Convert.ToChar throws OverflowException if the adjusted code still lies outside
                // 0..65535, which can happen when the shift magnitude is large.
                array[i] = Convert.ToChar(code);
            }
            return new string(array);
        }

        /// <summary>
        /// Copies the SecureString into unmanaged Unicode memory, builds a managed string from it,
        /// and zeroes and frees the unmanaged copy in finally, even when reading fails. A null
        /// argument throws before any memory is allocated.
        /// </summary>
        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            // Starts as IntPtr.Zero so the finally block has a defined value if the allocation
            // call throws.
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// Builds a certificate in two parts: the certificate data and the password, each held in
        /// an embedded literal. Both literals go through the same pipeline: Base64-decode, read as
        /// ASCII, shift every character by -3 with ShiftCharacters, and for the certificate data
        /// Base64-decode a second time. The other GetCertificate_ variants repeat this pipeline
        /// with different certificate literals.
        /// </summary>
        private static X509Certificate2 GetCertificate()
        {
            // The literal is appended one character at a time because SecureString has no
            // constructor that accepts a managed string.
            SecureString secureString = new SecureString();
            Array.ForEach("UExMR2pqTEVEfUZGRDNqSkZWdEpWTGU2R1RIS0RkRkZEfW5IampQNFBMTEdQV0ZGRGxmSkZWdEpWTGU2R1RIS0V0RkZEa2p6ampMWERqSERQTExGR1RcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFx6R2pUTGxqelR1aGt6TkpuRkRqakRqTExFN0R0aUhlNU9xO285dzQ3by5yWnlUWEdxOnloUToyW2Z0V0x0TjNYfUY7b2hZaTV1UUVqRWp7Vko8O3E7M2ROclZFTXxOVk86NlVpWHNkSno4elFFWExnWzpuNWh2cXtMdGRGdmoyVzZ7UkpzdXV0WXBwM3IudX10U3VsXH1kNDpsW1BrUG1zeXk2NGU8bnZzVXhJN2tVZHl5TWp0T1g4dktkT2QuOHdnazZrc0x6Zm47NjRzUGpwSXN5Wl10ano0Tk05ajh8bDxHNTVvNk44eVxcSXRkfFk2VmVtN1V5bXJ3fWdIZm5OLktxS1NXZlU3LlR3c1U1Tnd1a295bG1pRHw2Rzpne0pJW2wue2tHNFBPVXUuPHc4M1V3eTJ6aU83O3dXZC5cey5oSXF2NGUzO21EWTtuWTlHZTdUcEV2R1F7cXNxRm1xLlE6RlpTZlJaMnpUdlFTMzY8SjlkXGU1U3IySFY5cDh9bTI5e1JMUVVUWURkfTZTdy47amRsNWdOLnwua0hoTFguO2hvZ3JLazdkdVh2XHt5ejxYSWl5MlM3SExvcU1GOUVVcEtNOzRnelhreEU0bHNEWkZpfWRzPC5zPGR1WHRSNF1PO2RSNjlvUEhVeWp5TFM1XUwzeDxMNDZLUWt4NlpLT3JZUmw6ZFx7PGdQV3tuUjRncVJEWWpGZE5IS3kybnZpRHx0NjlTelU0dnBOfHpNblQ1OU1xO1F6SXx9SG5zdDY5czZxakxMd3VzVk86SXZ5UGlYNEhwRlNtM3pTdHR3M0xIRDhxa214PHhESG1ccGk8dEpqTzxra005XXRFWGc0aVtbUm5zVHpRZlVwZU50UWd4eGhvaHZtRkZEVExKRlZ0SlZMZTZHVEhLRGRGRTxEVkU7V0ZFOm1GRTl6XE9Ocl1Ma3lmUURUek5EVE5qamVUemplSHpLRFxOTnJdTGt5ZlFEVHpFRH1EUkVEbHVcWTVnWDwzbllUTEZGRERIal1FTEtnU2p7NlkyO1l6dHR2cHx8WzI2Um9wNlc4aUdWSkZwWEw0ZTRmTWt7NHpNclE0cmY2NFVQSEkyfG9aTC40OTJrSkhcZ1p6cjlnVU85V1RuRUVqOzVmOGl9dFFFZS5xfUY6aHpFTUhSfDs2SXRnW3tSczpYaFtFS1I8ZEl0cnY3Z3psfXJPLl1tcH1ya1pRWkY1XERtTnBFZjdKNVtKUDl3RVZOT1hxe1hcTFlodkhmO3hwU1tlcX15VzRMamtUe01XRG1Fam50a25sSjx6M0VGVVh7SWpUWFBNPE5vOHhvSzhMSm1HXThubFV9V1NxO0htTHpQV0RrUERuSkVWdlJEekxkRVRESElTT3JwS248eVplSEZEN3JzOU58OTp9MnBIRXFFRGpRN3s6NkVIaTJ9ekxGRkREQA==".ToCharArray(), delegate (char c)
            {
                secureString.AppendChar(c);
            });
            // Made read-only so the contents cannot change between filling and the conversion
            // below.
            secureString.MakeReadOnly();

            SecureString secureString2 = new SecureString();
            Array.ForEach("akU2VFZTWH13N1NxOG52UjlWck5HM1E=".ToCharArray(), delegate (char c)
            {
                secureString2.AppendChar(c);
            });
            secureString2.MakeReadOnly();

            // Invalid Base64 at any decoding step throws FormatException. No loader catches it, so
            // it reaches Main's outer catch and the process exits.
            byte[] array = Convert.FromBase64String(ConvertToUnsecureString(secureString2));
            byte[] array2 = Convert.FromBase64String(ConvertToUnsecureString(secureString));
            // Encoding.ASCII maps any byte above 127 to '?', so the text is only meaningful when
            // the decoded bytes are 7-bit.
            string source = ShiftCharacters(Encoding.ASCII.GetString(array2), -3);
            string source2 = ShiftCharacters(Encoding.ASCII.GetString(array), -3);
            // Loads the PFX-style bytes with the derived password and default key storage flags. A
            // wrong password or bad data throws CryptographicException, which stops startup.
            X509Certificate2 x509Certificate = new X509Certificate2(Convert.FromBase64String(source), source2);
            // Logged only after the constructor succeeds, so this message confirms that the
            // certificate was actually parsed.
            _logger.Information(typeof(Program), "Successfully loaded certificate");
            return x509Certificate;
        }

        /// <summary>
        /// Chosen when the "Startup" setting is "2". It uses its own certificate literal with the
        /// same password literal and the same default storage flags as GetCertificate.
        /// </summary>
        private static X509Certificate2 GetCertificate_SHA256_2()
        {
            SecureString secureString = new SecureString();
            Array.ForEach("UExMR2pqTEVEfUZGRDNqSkZWdEpWTGU2R1RIS0RkRkZEfW5IampQNFBMTEdQV0ZGRGxmSkZWdEpWTGU2R1RIS0V0RkZEa2p6ampMWERqSERQTExGR1RcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFx6R2pUTFIyNHI0Z3ZdZjlYRkRqakRqTExFN1FManNVTTc2OGxHLmxJcn1lZVRsdm5lbEdzallcSkY5STQyO0o3ZVUyVzxTdk9le3hEVztrdXBaUXNSaU9uM3pLRWh0OTpIbHBndkk6MnFTVHxLdzlmWksye3FveXNpbHBpajJdclZlSXt1dzpJVlRudDVqNW16ZVgudlBkS2V6ZVpvSHVpd3c6SUpVPDx5VGVWOjRSUzVJaVxEaFBccWZ8NEtlNGplfDtGLlxFS31ZTnZFUnY7VHtubHtwbUc3OWc5bDM3OFRQT2p0TEduOH14WlZbWXlJc2hPcjpvLmp5RHg4S1RSb1t6cjxtTXVtbVZYWnczWDQ8eFs3OVx3cHpTOFtRS215fVJLUnc6enlPODNVT0g2azIuTDhYeXRrLk94dTlUa3pUZ3tmXUZ8ey43OEV3dXBcV3FSVHVTd2tdR2d7a09LWlpMNmY0TTtQOkVceHVUd1Z3b114NU4uT3FqWTRWUHE4alR8NjlMekZTO1ZlSXVOeUc2SklITVVwNDpVW31sRmhrSVoyb01TcktKWHN0SF15a2V9ZEZyMkluRnpuZHxnaFVVOGhbdFZwaVtlUmddM31zezVwaGladm40OzxTfGdMbW94e1hlcm1uZktqWHQ7NDd0S2xGRWtxWW52Ri5IWU5GN3Q5eVMzc25yXGVHRU1OVHd6WFNINHVsS3I8NjpYdjZSREdMOGZMPDg5Z1pyeEd3N0VbTjNwcXdYVlt8dmdvamY4Rk1nSjxya1Zsam08O2dVOU5FUjQyZ1k2ZHguWWQuOH1NeGdxXVA0ezdaUWZzZXRZPFBLa080ZV08XUQ3dUxqLkU8d014TlZ2aWxbRzZKdHRZTEtpd0xXRkZEVExKRlZ0SlZMZTZHVEhLRGRGRTxEVkU7V0ZFOm1GRTl6XE9Ocl1Ma3lmUURUek5EVE5qamVUemplSHpLRFxOTnJdTGt5ZlFEVHpFRH1EUkVEakV5OGl7WkV7TnZETEZGRERIal1FcUd7W2dxNld6a3poUzw4ZVo6RFs3bndubXZ5V2Zub2dWcFhcNFk4bVFJUjlpTDxLOTM6XTtmRldtRW1LVlJOdGhcWXQzRHBueTl6bFM0LlBIcTs4TVpxaVg1TE59RkVxcVYyUi5kZ0s6ZFlGeFBFNU5Vey5ZW088e3l8Tlg0N3JMUlhIM29pOTk3WFRoZU1LMjhzVXVKOVBwczRaanZUZmVpO1lydXE7UXA0VndpfHJbdGozTzRyLn1pVlUzbkhme01XRG1Fam50a25sSjx6M0VGVVh7SWpUWFF0eXM1NVE7eFlbV3dldWd6aTNaeXRFXXdKM3pQV0RrUERuSkVWdlJEekxkRVRESElGW2szR0YyTjd6Z29scUhOTTRZZ2xydW9KZ2RFRGxpSXtbODwualo6VExGRkREQA==".ToCharArray(), delegate (char c)
            {
                secureString.AppendChar(c);
            });
            secureString.MakeReadOnly();

            SecureString secureString2 = new SecureString();
            Array.ForEach("akU2VFZTWH13N1NxOG52UjlWck5HM1E=".ToCharArray(), delegate (char c)
            {
                secureString2.AppendChar(c);
            });
            secureString2.MakeReadOnly();

            byte[] array = Convert.FromBase64String(ConvertToUnsecureString(secureString2));
            byte[] array2 = Convert.FromBase64String(ConvertToUnsecureString(secureString));
            string source = ShiftCharacters(Encoding.ASCII.GetString(array2), -3);
            string source2 = ShiftCharacters(Encoding.ASCII.GetString(array), -3);
            X509Certificate2 x509Certificate = new X509Certificate2(Convert.FromBase64String(source), source2);
            _logger.Information(typeof(Program), "Successfully loaded certificate");
            return x509Certificate;
        }

        // SHA-1
        private static X509Certificate2 GetCertificate_SHA1()
        {
            // Chosen when the "Startup" setting is "1". The pipeline and password literal are the
            // same as in GetCertificate; only the certificate literal differs.
            SecureString secureString = new SecureString();
            Array.ForEach("UExMR2hqTEVEfUZGRDNESkZWdEpWTGU2R1RIS0RkRkZEfUhIampQd1BMTEdOV0ZGRGs7SkZWdEpWTGU2R1RIS0V0RkZEa0R6ampMUERqSERQTExGRVRcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFx6R2pUTFx3Rjx0MjRNNHZYRkRqakRqTExFNUhWTXAudHdYVUxJNFpKMlpsejVuOFk0ZDl6bmw2S298VHt8eXp8ek1Oe1E2cU9RNWo3S1hdNnFZPGt4N1Y8SUROdHl7aHZmWVJ2SUtuMlRPM3k5Tn07dFl8NFN5STJsSVs1cEdLbk5NOF1PbF1WRzN7WFY5aFpZbldEOVVGWnhvTk98RWVsPFg5ezpvT2RYRGdSbXB0fFVkTzYucW99XG9ZPFx1Z1p0Rk5VUWRUcHZ1SVB0XXc2SEdLRjpKXXtUdkdOWjpNbmpETkpOdGR9ejtJTDduV1xZOnhqd2dMbnp5aldoTVs3fH1UN3VQOGo8TThbfEdNN1NtXWhxVDx5V0xNNnpzS05XfVtNXG1SbHlrfFY5c2xyOUllM1JVVkxMeVlLZTR2NEpGNnNbU3o0c3Y1M05NczxES1M8NUdmTTh1NlRlVVtxZEhTPGU7Z1s2WlpcOFldbTNGcUxxUlJ1NjhKdDUzXURJfGVJcHpseDY7NmdSMk5ofUtTZnNkWnRaalhLTmo7d10zNntLWUlSZk1aNlZuZVt4PDJxbmxWbnpSLi55MkxaaGk4NGxxajR9Sl1OV1JTSHhMSTJzfHx1Z297Szx0NHtwaWlvNlVxcFVJfU93UDdZTkVuZm47fG88O31cVHNqfFxFOk9VVnZyTlxLZVU6c1haaU5FZW4zR3doO2hcXGdOVlJlNFlIeE5wWGd6ZlFKdn1Xe101eUh0aUlFWFBncDY0M045eVpdRmt9eVpONXxIdXloNVJpdlRxdE95UjJncmZHOk82LnBGNVtHdHIzUjtPfFE3cTVdO0k6PGludlhFOWxwUWRpMlhEak96fEdPN3pqakhGRWpudGtubEo8ejNFRXpKamppVEhqaUh6amg3empodkpGfHRKVkxlNkdUSFBGakhGckxKM1BMSntQRXpKRmx0SlZMZTZHVEhQRFRQekdqVExEajNHdHRvZFY1dkZEampERUxKVElmUUU0fXlUd3U1a3g7bUg5ezVPLlBPdHVoZWk3UzhmO1FkSW5LclJzVDxLMmxZOW5bTFdMTkUuSjZvSVVNMmk6d0pcfXlTZzJHfFp7fWVxfEhWaXBPTnxoNDVbWWk6WUxXXVNaV3g0azI2UWhxXUxNU1x9RjNaTFtSZ09ST1pPbDNpcURcVkp8R0V8dHI4ak5SZXg4elpsZXZmcGVWMlB5ZTI4Tnw5dXdUbFFURHVTV2x8NVBkR1U6OzNnbjZ5UVBWWHpMelxNTnJdTGt5ZlFEVG5ZUFVcSElRcGguWjQ5VWdPezpkS1EybVAyUDxrRGppWUhQR0h6TFdETUVqWHVHalBGSmpYREVFVDxza31tRHJqPFlSdDx2Wlp5WlFdaVddO1FoelRMTHpwN1VOLmtQTmZGRGpqRA==".ToCharArray(), delegate (char c)
            {
                secureString.AppendChar(c);
            });
            secureString.MakeReadOnly();

            SecureString secureString2 = new SecureString();
            Array.ForEach("akU2VFZTWH13N1NxOG52UjlWck5HM1E=".ToCharArray(), delegate (char c)
            {
                secureString2.AppendChar(c);
            });
            secureString2.MakeReadOnly();

            byte[] array = Convert.FromBase64String(ConvertToUnsecureString(secureString2));
            byte[] array2 = Convert.FromBase64String(ConvertToUnsecureString(secureString));
            string source = ShiftCharacters(Encoding.ASCII.GetString(array2), -3);
            string source2 = ShiftCharacters(Encoding.ASCII.GetString(array), -3);
            X509Certificate2 x509Certificate = new X509Certificate2(Convert.FromBase64String(source), source2);
            _logger.Information(typeof(Program), "Successfully loaded certificate");
            return x509Certificate;
        }

        /// <summary>
        /// Chosen when the "Startup" setting is "3". The certificate and password literals are the
        /// same as in GetCertificate_SHA256_2; only the key storage flags passed to the constructor
        /// differ.
        /// </summary>
        private static X509Certificate2 GetCertificate_SHA256_Advanced()
        {
            SecureString secureString = new SecureString();
            Array.ForEach("UExMR2pqTEVEfUZGRDNqSkZWdEpWTGU2R1RIS0RkRkZEfW5IampQNFBMTEdQV0ZGRGxmSkZWdEpWTGU2R1RIS0V0RkZEa2p6ampMWERqSERQTExGR1RcTU5yXUxreWZRRFRmRVBFekpGbHRKVkxlNkdUSFBEVFx6R2pUTFIyNHI0Z3ZdZjlYRkRqakRqTExFN1FManNVTTc2OGxHLmxJcn1lZVRsdm5lbEdzallcSkY5STQyO0o3ZVUyVzxTdk9le3hEVztrdXBaUXNSaU9uM3pLRWh0OTpIbHBndkk6MnFTVHxLdzlmWksye3FveXNpbHBpajJdclZlSXt1dzpJVlRudDVqNW16ZVgudlBkS2V6ZVpvSHVpd3c6SUpVPDx5VGVWOjRSUzVJaVxEaFBccWZ8NEtlNGplfDtGLlxFS31ZTnZFUnY7VHtubHtwbUc3OWc5bDM3OFRQT2p0TEduOH14WlZbWXlJc2hPcjpvLmp5RHg4S1RSb1t6cjxtTXVtbVZYWnczWDQ8eFs3OVx3cHpTOFtRS215fVJLUnc6enlPODNVT0g2azIuTDhYeXRrLk94dTlUa3pUZ3tmXUZ8ey43OEV3dXBcV3FSVHVTd2tdR2d7a09LWlpMNmY0TTtQOkVceHVUd1Z3b114NU4uT3FqWTRWUHE4alR8NjlMekZTO1ZlSXVOeUc2SklITVVwNDpVW31sRmhrSVoyb01TcktKWHN0SF15a2V9ZEZyMkluRnpuZHxnaFVVOGhbdFZwaVtlUmddM31zezVwaGladm40OzxTfGdMbW94e1hlcm1uZktqWHQ7NDd0S2xGRWtxWW52Ri5IWU5GN3Q5eVMzc25yXGVHRU1OVHd6WFNINHVsS3I8NjpYdjZSREdMOGZMPDg5Z1pyeEd3N0VbTjNwcXdYVlt8dmdvamY4Rk1nSjxya1Zsam08O2dVOU5FUjQyZ1k2ZHguWWQuOH1NeGdxXVA0ezdaUWZzZXRZPFBLa080ZV08XUQ3dUxqLkU8d014TlZ2aWxbRzZKdHRZTEtpd0xXRkZEVExKRlZ0SlZMZTZHVEhLRGRGRTxEVkU7V0ZFOm1GRTl6XE9Ocl1Ma3lmUURUek5EVE5qamVUemplSHpLRFxOTnJdTGt5ZlFEVHpFRH1EUkVEakV5OGl7WkV7TnZETEZGRERIal1FcUd7W2dxNld6a3poUzw4ZVo6RFs3bndubXZ5V2Zub2dWcFhcNFk4bVFJUjlpTDxLOTM6XTtmRldtRW1LVlJOdGhcWXQzRHBueTl6bFM0LlBIcTs4TVpxaVg1TE59RkVxcVYyUi5kZ0s6ZFlGeFBFNU5Vey5ZW088e3l8Tlg0N3JMUlhIM29pOTk3WFRoZU1LMjhzVXVKOVBwczRaanZUZmVpO1lydXE7UXA0VndpfHJbdGozTzRyLn1pVlUzbkhme01XRG1Fam50a25sSjx6M0VGVVh7SWpUWFF0eXM1NVE7eFlbV3dldWd6aTNaeXRFXXdKM3pQV0RrUERuSkVWdlJEekxkRVRESElGW2szR0YyTjd6Z29scUhOTTRZZ2xydW9KZ2RFRGxpSXtbODwualo6VExGRkREQA==".ToCharArray(), delegate (char c)
            {
                secureString.AppendChar(c);
            });
            secureString.MakeReadOnly();

            SecureString secureString2 = new SecureString();
            Array.ForEach("akU2VFZTWH13N1NxOG52UjlWck5HM1E=".ToCharArray(), delegate (char c)
            {
                secureString2.AppendChar(c);
            });
            secureString2.MakeReadOnly();

            byte[] array = Convert.FromBase64String(ConvertToUnsecureString(secureString2));
            byte[] array2 = Convert.FromBase64String(ConvertToUnsecureString(secureString));
            string source = ShiftCharacters(Encoding.ASCII.GetString(array2), -3);
            string source2 = ShiftCharacters(Encoding.ASCII.GetString(array), -3);
            // MachineKeySet puts the private key in the machine key store instead of the user's,
            // Exportable allows the key to be exported later, and PersistKeySet keeps the key
            // container after the certificate object is released.
            X509Certificate2 x509Certificate = new X509Certificate2(Convert.FromBase64String(source), source2, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            _logger.Information(typeof(Program), "Successfully loaded certificate");
            return x509Certificate;
        }

        /// <summary>
        /// Maps Environment.OSVersion to a short Windows release name. Any platform or version
        /// number not listed below yields an empty string.
        /// </summary>
        public static string getOSInfo()
        {
            OperatingSystem oSVersion = Environment.OSVersion;
            Version version = oSVersion.Version;
            string result = "";
            switch (oSVersion.Platform)
            {
                case PlatformID.Win32Windows:
                    // On the Win32Windows platform the release is identified by the minor version
                    // alone: 0, 10 and 90 are matched.
                    switch (version.Minor)
                    {
                        case 0:
                            result = "95";
                            break;
                        case 10:
                            // Build 2222 separates "98SE" from "98" within minor version 10.
                            result = version.Build != 2222 ? "98" : "98SE";
                            break;
                        case 90:
                            result = "Me";
                            break;
                    }
                    break;
                // On Win32NT the major version is matched first. Major 5 and major 6 are then
                // split further by the minor version.
                case PlatformID.Win32NT:
                    switch (version.Major)
                    {
                        case 3:
                            result = "NT 3.51";
                            break;
                        case 4:
                            result = "NT 4.0";
                            break;
                        case 5:
                            result = version.Minor != 0 ? "XP" : "2000";
                            break;
                        case 6:
                            // Major 6 maps minor 0 to "Vista", 1 to "7", 2 to "8", and every other
                            // minor value to "8.1". For example, 6.3 gives "8.1".
                            result = version.Minor != 0 ? ((version.Minor != 1) ? ((version.Minor != 2) ? "8.1" : "8") : "7") : "Vista";
                            break;
                        case 10:
                            result = "10";
                            break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Startup continues whether or not the OS name could be recorded, because any exception
        /// here is logged by message only.
        /// </summary>
        private static void GetOSVersion()
        {
            try
            {
                Utils.OSVersion(getOSInfo());
            }
            catch (Exception ex)
            {
                Utils.LOG("OSVersion", ex.Message);
            }
        }

        /// <summary>
        /// STAThread is needed for the Windows Forms NotifyIcon that Main may create.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Created before anything else, because KillOtherProcess and the certificate loaders
            // log through this field.
            _logger = new WebSocketLogger();
            Utils.LOG("Main", "Plugin starting...");
            GetOSVersion();
            // Both the APP_NAME and BRANCH_NAME processes are killed so that only one instance
            // under either name is left holding the port.
            Program.KillOtherProcess(Program.APP_NAME);
            Program.KillOtherProcess(Program.BRANCH_NAME);
            // Runs outside the try, so an exception from the config step is not logged by the
            // catch below and ends the process as an unhandled exception.
            PluginConfig.AppConfig.Config(false);
            try
            {
                // The server is disposed by the using block when an exception leaves it, before
                // the outer catch logs the error.
                using (WebSockets.WebServer webServer = new WebSockets.WebServer(new ServiceFactory(AppDomain.CurrentDomain.BaseDirectory, _logger), _logger))
                {
                    X509Certificate2 certificate = null;
                    // "1" selects GetCertificate_SHA1, "2" selects GetCertificate_SHA256_2, and
                    // "3" selects GetCertificate_SHA256_Advanced. A missing setting or any other
                    // value falls back to GetCertificate, and the null checks keep a missing key
                    // from throwing.
                    if (ConfigurationManager.AppSettings["Startup"] != null && ConfigurationManager.AppSettings["Startup"].Equals("1"))
                        certificate = Program.GetCertificate_SHA1();
                    else if (ConfigurationManager.AppSettings["Startup"] != null && ConfigurationManager.AppSettings["Startup"].Equals("2"))
                        certificate = Program.GetCertificate_SHA256_2();
                    else if (ConfigurationManager.AppSettings["Startup"] != null && ConfigurationManager.AppSettings["Startup"].Equals("3"))
                        certificate = Program.GetCertificate_SHA256_Advanced();
                    else
                        certificate = Program.GetCertificate();

                    // The certificate must be loaded before this call, since Listen receives it
                    // together with the fixed port.
                    webServer.Listen(Program.port, certificate);
                    // The tray icon is skipped only when a first argument equal to "0" is
                    // supplied. No arguments, or any other first argument, shows it.
                    if (args == null || args.Length == 0 || !args[0].Equals("0"))
                    {
                        try
                        {
                            if (ConfigurationManager.AppSettings["Version"] != null)
                            {
                                VERSION = ConfigurationManager.AppSettings["Version"];
                            }
                            // Failures anywhere in this block, such as a missing ico.ico, are
                            // logged and the server keeps running without the icon.
                            notifyIcon = new NotifyIcon();
                            notifyIcon.Text = "NORVOVAN-CAMS Plugin version " + VERSION;
                            notifyIcon.BalloonTipTitle = BRANCH_NAME;
                            notifyIcon.BalloonTipText = BRANCH_NAME + VERSION + " đã chạy";
                            // The icon file is read from the application's base directory, with
                            // the path built by plain string concatenation.
                            notifyIcon.Icon = new Icon(AppDomain.CurrentDomain.BaseDirectory + "\\" + "ico.ico");
                            notifyIcon.Visible = true;
                            notifyIcon.ShowBalloonTip(300);
                        }
                        catch (Exception ex)
                        {
                            Utils.LOG("Program.CheckStarted", ex.Message);
                        }
                    }
                    Utils.LOG("Main", "Plugin started");
                    // The event is created unset and no other reference to it exists, so this wait
                    // blocks the main thread indefinitely and keeps the server and the using scope
                    // alive.
                    new ManualResetEvent(false).WaitOne();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from server construction, certificate loading or Listen end up here
                // and are logged before the exit below.
                _logger.Error(typeof(Program), ex);
            }
            // Reached only after the block above ends, which in practice follows an exception. The
            // process then ends with exit code -1.
            Environment.Exit(-1);
        }
    }
}
