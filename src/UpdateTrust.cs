// 发布信任根（公钥，可公开）。
public static class UpdateTrust
{
    /// <summary>
    /// RSA public key in the XML RSAKeyValue form, holding only the modulus and exponent, so it
    /// contains no private part and can be shipped with the program.
    /// </summary>
    public const string PublicKey = "<RSAKeyValue><Modulus>3hcghcW+rEk4ZQLb5OSQ0ThGeaizs2YnnzXVsA9OFMR1varNo67XovmqLpt6d6Bp5Fn+nGQ0+gIqk2R86YaYa/hvto2gU1j4rkn3RvkB44Os5kmlUmrIEa6k8YyqP5il6g4bzAUvI/Qifj4Mjjmg5j0bMEFksdYfpQGNCKOew1l/82fM+sPpX607b1M1WlIDY7SBZI+dt2L52lm6BJzj8pYw+PolXLEejghWmtvX9iQtwwij22hdnvQHyjLtRFmTSaR/oUdwm7t8Z4aP+PyBMh46Aa6u0lS9+DXce229Od+YHHBFziRnI5xzQjNxg3Q1oYbrZ9057oHU8RJwPIolG3F15E3bWq9y7xGwo0fLq14Vy+sE8ZvPNe2sn5CCse1CH4dKfqhZbq7Znf9ozttm+IEnUguZsgx3DGB9/vbXb670cgt2Cjj3J66w9kKDtNGkDvZu8eyPkMQl6CY0mnVKZaz52cEqdcn5StR80BHXEg4PuryRWCOBMQS+oEcA8SiB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
