# Now playing: every couple of seconds, reads the player's track and, when it changes, sends it once to the
# messenger windows. SVNowPlayingBridge lives in LorbeVanNowPlaying.exe, which runs this script.
$last = ""
while ($true) {
    $track = [SVNowPlayingBridge]::Winamp()
    if ($track -ne $last) {
        if ($track -eq "") {
            [void][SVNowPlayingBridge]::Publish("", "", "", $false)
        } else {
            # The player shows "12. Artist - Title": the list number goes, then the text splits at the first " - ".
            $text = $track -replace '^\d+\.\s*', ''
            $at = $text.IndexOf(" - ")
            if ($at -ge 0) { $artist = $text.Substring(0, $at); $title = $text.Substring($at + 3) }
            else { $artist = ""; $title = $text }
            [void][SVNowPlayingBridge]::Publish($title, $artist, "", $true)
        }
        $last = $track
    }
    Start-Sleep -Seconds 2
}
