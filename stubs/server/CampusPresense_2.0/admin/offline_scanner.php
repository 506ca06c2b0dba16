<!doctype html>
<!-- A stand-in for the Campus Presense web portal: a static page served by python3 -m http.server. -->
<html><head><meta charset="utf-8"><title>Offline Scanner | Campus Presense</title></head>
<body>
<h1>Offline Scanner</h1>
<p>Scans are kept here until the connection is back.</p>
<a href="dashboard.php">Back to the dashboard</a>
</body></html>
