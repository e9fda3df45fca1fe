// Stand-in for the hotel supplier's SOAP XML service, which can't be had here: it computes its
// replies from the requests and its own inventory (inventory.xml). Usage: SupplierStub <port>
using System;
using System.Threading;

namespace SupplierStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (SupplierService service = new SupplierService(int.Parse(args[0])))
            {
                service.Start();
                Console.WriteLine("Supplier stand-in listening on " + service.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
