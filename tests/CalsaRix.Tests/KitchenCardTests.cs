using CalsaRix.Core;

namespace CalsaRix.Tests;

public class KitchenCardTests
{
    /// <summary>A card for an order due <paramref name="minutes"/> from now.</summary>
    static KitchenCard Due(int minutes, bool isNew = false, string status = "preparing")
    {
        // Times keep only hours and minutes, and the minute may turn between building the card and
        // reading it, so the tests accept a value one minute off.
        var t = DateTime.Now.AddMinutes(minutes);
        return new KitchenCard(new KitchenOrder
        {
            Status = status, Date = Fmt.Ymd(DateOnly.FromDateTime(t)), Time = t.ToString("HH:mm"), Unpaid = true, Note = "Memo",
        }, isNew);
    }

    [Fact]
    public void Cards_are_coloured_by_how_soon_they_are_due()
    {
        // Near midnight the cards below would fall on another day and carry a day tag instead.
        var now = DateTime.Now.TimeOfDay;
        // In the first and last 25 minutes of the day the test returns without checking anything.
        if (now < TimeSpan.FromMinutes(25) || now > TimeSpan.FromMinutes(1440 - 25)) return;

        var ready = Due(-30, status: "ready");
        Assert.Equal(("fertig", "#2C6B42", "#8FE0A8"), (ready.Relative, ready.BorderColor, ready.RelativeColor));
        Assert.False(ready.ShowUnpaid || ready.HasNote);                  // banners only while cooking

        var overdue = Due(-20);
        Assert.Matches(@"^(20|21) Min\. überfällig$", overdue.Relative);
        Assert.Equal(("#E2574C", "#FF9E9E"), (overdue.BorderColor, overdue.RelativeColor));
        Assert.True(overdue.ShowUnpaid && overdue.HasNote);

        var soon = Due(10, isNew: true);
        Assert.Matches(@"^in (9|10) Min\.$", soon.Relative);
        Assert.Equal(("#D6A34D", "#FFD27A"), (soon.BorderColor, soon.RelativeColor));

        // A new card 20 minutes ahead is coloured differently from an old card at the same
        // distance.
        Assert.Equal(("#F0C572", "#BFA98E"), (Due(20, isNew: true).BorderColor, Due(20, isNew: true).RelativeColor));
        Assert.Equal("#5A3A28", Due(20).BorderColor);
    }

    [Fact]
    public void A_card_for_another_day_shows_the_day_instead_of_minutes()
    {
        var card = new KitchenCard(new KitchenOrder { Date = Fmt.Ymd(Fmt.Today.AddDays(1)), Time = "00:01", Method = "delivery" }, false);

        Assert.Equal(("Morgen", true, ""), (card.DayTag, card.HasDayTag, card.Relative));
        Assert.Equal(("#5A3A28", "#BFA98E"), (card.BorderColor, card.RelativeColor));
        Assert.Equal(("Lieferung", Icons.Motorcycle, "–"), (card.Method, card.MethodIcon, card.Name));
    }
}
