using System;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DravoRio.App.Converters
{
    /// <summary>A country's flag, loaded from a public flag image address by its ISO code.</summary>
    public sealed class CountryFlagImageSourceConverter : IValueConverter
    {
        /// <summary>Null for anything but a two-letter code.</summary>
        public static ImageSource? Create(string? countryCode)
        {
            if (countryCode is not { Length: 2 } || !char.IsAsciiLetter(countryCode[0]) || !char.IsAsciiLetter(countryCode[1]))
            {
                return null;
            }

            return new BitmapImage(new Uri($"https://flagcdn.com/w40/{countryCode.ToLowerInvariant()}.png"));
        }

        public object? Convert(object value, Type targetType, object parameter, string language) => Create(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, string language) =>
            throw new NotSupportedException();
    }
}
