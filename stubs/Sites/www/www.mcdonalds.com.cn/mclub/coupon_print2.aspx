<html>
<head><meta charset="utf-8"><title>麦当劳 打印优惠券</title></head>
<body>
<a href="/mclub/index.aspx">会员俱乐部</a>
<img src="/images/logo.png">
<img src="/images/c1.jpg">
<a href="coupons/c2.jpg">第二张优惠券</a>
</body>
</html>
