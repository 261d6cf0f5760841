using System.Runtime.InteropServices;

[assembly: Guid("3f6b2c1e-8d4a-4e7b-9c5f-1a2b3c4d5e6f")]
