<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>即时沟通</title></head>
<body><h1>即时沟通</h1><p><a href="index.php">返回工作台</a></p>
<script>
chrome.webview.postMessage({"type":"ryt-notification","kind":"communication","title":"王经理","body":"请今天下班前确认入库单。","url":"tasks.php"});
</script>
</body></html>
