<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>报表中心</title></head>
<body><h1>报表中心</h1><p><a href="index.php">返回工作台</a></p></body></html>
