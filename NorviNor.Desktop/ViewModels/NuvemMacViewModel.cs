/*
 * Shows the cloud upload queue. CarregarAsync first reads the summary and configuration text from
 * the queue service, then up to 50 queued items. It replaces the bound list and sets Status from
 * the number of items loaded. Notifications for the three texts are raised only at the end.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using OblaVo.Core.Storage;
using NorviNor.Desktop.Plataforma;

namespace NorviNor.Desktop.ViewModels;

/// <summary>Tela da fila de envio para a nuvem: resumo, configuracao e itens pendentes.</summary>
public sealed class NuvemMacViewModel : INotifyPropertyChanged
{
    private readonly FilaDaNuvemMacService _fila;

    public ObservableCollection<ItemDaFila> Itens { get; } = [];

    public string Resumo { get; private set; } = "Abra a tela para ler a fila de envio.";
    public string Configuracao { get; private set; } = string.Empty;
    public string Status { get; private set; } = "Fila de envio ainda nao lida.";

    public NuvemMacViewModel(OblaVoPaths caminhos)
    {
        _fila = new FilaDaNuvemMacService(caminhos);
        // Set once from the data root and never announced through PropertyChanged.
        PastaDaFila = caminhos.RootDirectory;
    }

    /// <summary>Pasta de dados deste computador onde a fila fica.</summary>
    public string PastaDaFila { get; }

    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        ResumoDaNuvem resumo = await _fila.ResumoAsync(cancellationToken);
        Resumo = resumo.Texto;
        Configuracao = resumo.Configuracao;

        // The 50 passed here caps the list, and Status counts only the items this call returns.
        IReadOnlyList<ItemDaFila> itens = await _fila.ListarAsync(50, cancellationToken);
        Itens.Clear();
        foreach (var item in itens)
        {
            Itens.Add(item);
        }

        Status = Itens.Count == 0
            ? "A fila esta vazia: nenhum arquivo esperando envio. Os exames capturados entram aqui e saem direto para a Contabo."
            : Itens.Count + " item(ns) na fila (mais recentes primeiro).";
        Avisar(nameof(Resumo));
        Avisar(nameof(Configuracao));
        Avisar(nameof(Status));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Avisar(string nome)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
    }
}
