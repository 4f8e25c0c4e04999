/*
 * Defines the kinds of client, document, invoice status and payment method used by the invoicing
 * models.
 */
namespace FacturationDZ.Models;

public enum TypeClient  { PersonneMorale, PersonnePhysique, Administration }
public enum TypeFacture { Facture, AvoirClient, ProForma, Devis }
public enum StatutFacture { Brouillon, Validee, Envoyee, Payee, Annulee }
public enum ModeReglement { Especes, Cheque, Virement, EffetDeCommerce }
