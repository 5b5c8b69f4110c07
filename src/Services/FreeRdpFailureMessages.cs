/*
 * Builds a user-facing message for a FreeRDP exit code. The message joins three parts with blank
 * lines: a phase sentence chosen by whether the session had started, a cause chosen by the code,
 * and a support reference carrying the raw code.
 */
namespace Cynovik.RemoteManager.Services;

public static class FreeRdpFailureMessages
{
    public static string Describe(int code, bool sessionStarted)
    {
        var phase = sessionStarted
            ? "Your remote desktop session ended unexpectedly."
            : "We couldn't connect to the remote computer.";

        // Codes that share the same advice are grouped. Any unlisted code gets the generic retry
        // text.
        var cause = code switch
        {
            139 or 140 => "The computer's address could not be found. Check your network or VPN connection, then try again. If it continues, ask your administrator to check the connection's address.",
            131 or 141 or 147 => "Check your network or VPN connection, then try again. If it continues, ask your administrator to check that the remote computer is available and allows Remote Desktop connections.",
            132 or 134 or 154 or 159 => "The remote computer did not accept the sign-in. Ask your administrator to check the account and the credentials saved for this connection.",
            135 => "The remote account is locked. Contact your administrator to restore access before trying again.",
            148 or 149 or 152 => "The remote account's password has expired or needs to be changed. Ask your administrator to update it and the credentials saved for this connection.",
            144 or 151 or 153 or 155 or 156 or 157 or 158 => "The remote account may not be allowed to connect. Ask your administrator to check its status and Remote Desktop permissions.",
            133 or 143 or 161 => "A secure connection could not be established. Ask your administrator to check the remote computer's certificate and security settings.",
            150 => "The remote account's authentication service could not be reached. Check your network or VPN connection, then contact your administrator if it continues.",
            160 => "The remote computer is still starting. Wait a moment, then try again.",
            _ => "Try connecting again. If it continues, contact your administrator.",
        };
        // For example, Describe(135, false) yields "We couldn't connect…", then the locked-account
        // text, then "…quote reference SRM-RDP-135."
        return $"{phase}\n\n{cause}\n\nIf you contact support, quote reference SRM-RDP-{code}.";
    }
}
