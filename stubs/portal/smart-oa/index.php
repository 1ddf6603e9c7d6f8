<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>星舟工作台</title></head>
<body>
<h1>星舟工作台</h1>
<ul>
<li><a href="tasks.php">待办事项</a></li>
<li><a href="report.php" target="_blank">报表中心（新窗口）</a></li>
<li><a href="chat.php">即时沟通</a></li>
<li><a href="https://www.example.com/">外部网站</a></li>
<li><a href="download/dorrito-windows-setup.exe">下载电脑桌面版</a></li>
</ul>
</body></html>
