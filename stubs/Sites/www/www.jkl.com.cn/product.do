<html>
<head><meta charset="utf-8"><title>京客隆 促销商品</title></head>
<body>
<ul>
  <li><a href="/offer/1.html">特惠商品</a> <span>[2026-12-01]</span></li>
  <li><a href="offer/2.html">特惠商品</a> <span>[2026-12-08]</span></li>
  <li><a href="/offer/stores.html">门店信息</a> <span>[2026-12-08]</span></li>
</ul>
</body>
</html>
