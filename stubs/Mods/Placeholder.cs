namespace ModsStandIn { }
