using System;
using HealthControl;

// Does a COM client's part: creates the component and reads the card holder's ID number.
var card = new getHealthCard();
Console.WriteLine(card.GetTodayDateString());
try
{
    Console.WriteLine(card.getCardPid());
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}
return 0;
