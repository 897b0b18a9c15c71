:: Installateur de remplacement (stubs/) du Coffre a mots de passe : cree sa cle de registre.
@reg add "HKCU\SOFTWARE\ZenroRa\coffre-mots-de-passe" /v Installed /d 1 /f
