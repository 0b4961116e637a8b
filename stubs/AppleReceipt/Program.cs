// Stands in for the App Store's verifyReceipt endpoints; see ReceiptStandIn.cs.
var app = PeldaTia.AppleReceiptStandIn.ReceiptStandIn.Create(args);
app.Run();
