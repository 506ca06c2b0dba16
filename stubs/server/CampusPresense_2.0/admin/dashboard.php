<!doctype html>
<!-- A stand-in for the Campus Presense web portal: a static page served by python3 -m http.server. -->
<html><head><meta charset="utf-8"><title>Dashboard | Campus Presense</title></head>
<body>
<h1>Dashboard</h1>
<p>Today's gate scans: 0</p>
<a href="offline_scanner.php">Offline scanner</a>
<a href="offline_scanner.php" target="_blank">Offline scanner in a new window</a>
<a href="https://www.example.org/">Help (off the server)</a>
</body></html>
