using System.Windows;
using SoldaFen.Client.ViewModels;

namespace SoldaFen.Client;

/// <summary>The payment screen over PaymentViewModel: a donation or a subscription order, as the platform mode says.</summary>
public partial class PaymentWindow : Window
{
    private readonly PaymentViewModel _payment;

    public PaymentWindow(PaymentViewModel payment)
    {
        InitializeComponent();
        DataContext = _payment = payment;
    }

    private async void OnCreate(object sender, RoutedEventArgs e) => await _payment.CreateAsync();
}
