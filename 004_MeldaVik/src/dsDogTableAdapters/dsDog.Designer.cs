namespace MeldaVik.dsDogTableAdapters {
    public class dsDog {
        public dsDog() {
        }
    }
}
#pragma warning restore 1591
