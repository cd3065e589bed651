namespace VelteTec.Mobile.Helpers;

public static class StatusHelper
{
    /// <summary>
    /// The expense picker's Portuguese category as the API's value; an unknown one is "Other".
    /// </summary>
    public static string ExpenseApiValue(string category) => category switch
    {
        "Alimentação" => "Meal",
        "Combustível" => "Fuel",
        "Hotel" => "Lodging",
        "Pedágio" => "Toll",
        "Estacionamento" => "Parking",
        "Transporte" => "Transport",
        _ => "Other"
    };
}
