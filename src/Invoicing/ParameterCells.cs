namespace App.Invoicing
{
    internal sealed class ParameterCells<TParameter, TCells>
    {
        private readonly TParameter parameter;

        private readonly TCells cells;

        internal ParameterCells(TParameter parameter, TCells cells) { this.parameter = parameter; this.cells = cells; }

        internal TParameter Parameter() { return parameter; }

        internal TCells Cells() { return cells; }
    }

    internal sealed class HeaderPair<TIdentifier, THeader>
    {
        private readonly TIdentifier identifier;

        private readonly THeader header;

        internal HeaderPair(TIdentifier identifier, THeader header) { this.identifier = identifier; this.header = header; }

        internal TIdentifier TransparentIdentifier() { return identifier; }

        internal THeader Header() { return header; }
    }
}
