<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>待办事项</title></head>
<body><h1>待办事项</h1><p><a href="index.php">返回工作台</a></p></body></html>
